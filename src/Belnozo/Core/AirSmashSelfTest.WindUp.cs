using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Belnozo.Animation;
using Belnozo.Audio;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Silk.NET.OpenGL;

namespace Belnozo.Core;

/// <summary>
/// The check of the AIR SMASH'S WIND-UP, on a real Player, for every weapon in
/// FourWeapons:
///  • held: the press's own frame draws one frame's share of the wind-up, by
///    mid-hold the drawn blade has turned from the carry, the gather begins at the
///    wind-up's share (never behind what was drawn) and lasts the configured
///    seconds, the weapon's rest clock does not run, and the drawn cut has no pop;
///  • a release mid-hold: the blow starts on the release frame, from the wind-up
///    drawn (one frame's step on) at full weight, with no pop;
///  • the same smash with the wind-up off puts the body at the same place every
///    frame, begins and gathers on the same frames and leaves the same stamina;
///  • a put-away weapon comes out on the press, cannot be put away mid-hold, and the
///    gather still begins at the wind-up's share with no pop;
///  • the jump's tuck is on in full before the press, fading out on the smash's
///    first frame and gone by the dive, and the drawn legs have no step well past
///    their neighbours'.
///
/// AND A CHECK OF AnimationClock.FadeOut: a fade starts from the weight the clip
/// had, half way through (asked again with a longer one) the weight is 0.5, a frame
/// short of the end it is a sliver above nothing and then the clip stops; FadeOut(0)
/// stops the clip, and a clip started again is not fading.
/// </summary>
public static partial class AirSmashSelfTest
{
    /// <summary>The weapons the wind-up check runs, and their swing sets.</summary>
    private static readonly (string Id, SwingSet Set)[] FourWeapons =
    {
        ("stone_shortsword", SwingSet.Sword1H),
        ("iron_arming_sword", SwingSet.Sword2H),
        ("flint_hand_axe", SwingSet.Axe1H),
        ("iron_felling_axe", SwingSet.Axe2H),
        ("steel_tipped_spear", SwingSet.Spear),
    };

    private static readonly Vector3 Ahead = Vector3.UnitX;

    private static readonly Ground Flat = new Ground();

    private static readonly Dictionary<string, ItemDefinition> Weapons = new Dictionary<string, ItemDefinition>();

    private static readonly (float X, float Z)[] Compass = { (1f, 0f), (-1f, 0f), (0f, 1f), (0f, -1f) };

    private static readonly string[] ReferenceIds =
    {
        "stone_shortsword", "copper_bladed_sword", "iron_arming_sword", "flint_hand_axe", "iron_felling_axe",
    };

    private static readonly Dictionary<string, Vector3[]> _solid = new Dictionary<string, Vector3[]>();

    /// <summary>Checks the air smash's wind-up for each weapon, then the animation
    /// clock's fade-out (see the class comment).</summary>
    private static bool TheWindUp()
    {
        CombatConfig config = CombatTuning.Current;
        float windUpShare = config.AirSmashWindUpShare;
        // Hold length in whole 60 Hz frames, rounded up; the small subtraction keeps an exact
        // multiple from gaining a frame through float error. For example, 0.5 s / (1/60) is 30,
        // and without the 1e-3 a result of 30.00001 would round up to 31.
        int holdFrames = (int)MathF.Ceiling(config.AirSmashHoldSeconds / Frame60 - 1e-3f);
        var witnessed = new List<string>();
        float widestLegStep = 0f;
        string worstLengthLeg = string.Empty;
        float widestJumpStep = 0f;

        // Every later check divides by the hold and compares against the wind-up share, so a share
        // of zero, negative or above one would make the expectations meaningless. The run stops
        // here as a FLOOR failure rather than checking something else.
        if (windUpShare <= 0f || windUpShare > 1f)
            return Say($"FLOOR: airSmashWindUpShare is {windUpShare:0.00} - the check holds the shipped wind-up");

        foreach ((string id, SwingSet set) in FourWeapons)
        {
            ItemDefinition weapon = Weapon(id);
            Kit kit = KitOf(weapon);

            using (var yard = new Yard(weapon))
            {
                var drawn = new List<DrawnFrame>();
                var drawnLegs = new List<DrawnLegs>();
                DrawnFrame? atPress = null;
                int zero = -1, begun = -1, dived = -1, gatherFrames = 0;
                float firstWindUp = -1f, atBegin = -1f, lastWindUp = -1f;
                bool restClockRan = false;
                Play(yard, new Script(PressAt: 6, ReleaseAt: int.MaxValue, JumpAt: 0, Frames: 6 + holdFrames + 24, false), null,
                    delegate (Yard y, int f)
                    {
                        Player o = y.Player;
                        SwingCue cue = o.Cue;

                        if (f >= 3 && dived < 0)
                        {
                            drawn.Add(DrawnNow(y, kit));
                            drawnLegs.Add(LegsNow(y, kit));
                        }

                        if (f == 5) atPress = DrawnNow(y, kit);
                        // Index in the drawn list of the press's frame. Drawing starts on frame 3,
                        // so frame 6 sits at index 3, and later indices count frames after the
                        // press.
                        if (f == 6) zero = drawn.Count - 1;
                        // Only the frames from the press until the smash itself takes over are the
                        // wind-up. Once begun is set, the body's phase owns the pose and these
                        // checks stop.
                        if (f >= 6 && begun < 0 && o.Smash == SmashPhase.None)
                        {
                            // Before the smash begins the cue draws the wind-up as
                            // the gather.
                            if (cue.Smash != SmashPhase.Gather)
                                throw new InvalidOperationException(
                                    $"frame {f - 6} of the hold draws {cue.Smash}, not the wind-up's gather");
                            if (f == 6) firstWindUp = cue.SmashProgress;
                            lastWindUp = cue.SmashProgress;
                            // The rest clock must stay at zero through every wind-up frame. A
                            // single frame above zero is enough to fail.
                            restClockRan |= o.WeaponIdleSeconds > 0f;
                        }
                        if (o.Smash == SmashPhase.Gather)
                        {
                            gatherFrames++;
                            if (begun < 0) { begun = f; atBegin = o.SmashProgress; }
                        }
                        if (dived < 0 && o.Smash == SmashPhase.Dive) dived = f;
                    });

                string place = id + ", held";
                if (begun < 0 || dived < 0 || atPress is null) return Say($"FLOOR: {place}: the hold never smashed and dived");

                // (a) The press's own frame draws one frame's share of the wind-up.
                float windUpShare60 = windUpShare * Frame60 / config.AirSmashHoldSeconds;

                if (!Near(firstWindUp, windUpShare60, 1e-4f))
                    return Say($"{place}: the press's own frame draws the wind-up at {firstWindUp:0.0000}, a frame's share of the hold is {windUpShare60:0.0000}");

                // (c) The wind-up reaches the drawn cut, and the gather took its place.
                DrawnFrame held = drawn[zero + holdFrames / 2];
                float turn = TurnBetween(atPress.Value.Blade!.Value, held.Blade!.Value);

                if (turn < 0.1f)
                    return Say($"{place}: halfway through the hold the drawn blade has turned {turn:0.000} rad from the carry - the wind-up does not show");
                // The tolerance is one frame's step, because the gather may take over on the frame
                // the wind-up would have reached its share or on the one after.
                if (!Near(atBegin, config.AirSmashWindUpShare, windUpShare60 + 1e-4f))
                    return Say($"{place}: the gather began at progress {atBegin:0.000}, the wind-up had drawn {lastWindUp:0.000} of the {config.AirSmashWindUpShare:0.00} it reaches - it starts over from the carry");
                // The small margin lets float rounding pass while still catching a gather that
                // restarts below what the wind-up had already shown.
                if (atBegin < lastWindUp - 1e-5f)
                    return Say($"{place}: the gather began at {atBegin:0.000}, behind the wind-up's {lastWindUp:0.000}");

                // (d) The gather lasts the dial's seconds, and the rest clock stays still.
                float gatherSpan = gatherFrames * Frame60;

                // The gather is counted in whole frames, so it may differ from the configured
                // seconds by up to one frame.
                if (!Near(gatherSpan, config.AirSmashGatherSeconds, Frame60 + 1e-4f))
                    return Say($"{place}: the gather lasted {gatherSpan:0.000} s, the dial says {config.AirSmashGatherSeconds:0.000} - the wind-up must not shorten the hang");
                if (restClockRan)
                    return Say($"{place}: the weapon's rest clock ran during the wind-up - it is fighting");

                // (e) The drawn cut is smooth from the press into the dive.
                string popped = PopIn(drawn, zero, dived - 6);

                if (popped != null) return Say($"{place}: {popped}");

                // The widest per-frame step of a drawn leg, for the report.
                for (int i = 1; i < drawnLegs.Count; i++)
                {
                    float step = MathF.Max(Between(drawnLegs[i - 1].Left, drawnLegs[i].Left),
                                           Between(drawnLegs[i - 1].Right, drawnLegs[i].Right));

                    if (step > widestLegStep)
                    {
                        widestLegStep = step;
                        // Index i of drawnLegs is frame i + 3, so the step into it is reported as
                        // frames relative to the press.
                        worstLengthLeg = $"{id} held, frame {i - 3 - 1} -> {i - 3}";
                    }
                }

                witnessed.Add($"{id}: blade {turn:0.00} rad by mid-hold, the gather from {atBegin:0.00} over {gatherSpan:0.000} s");
            }

            // (b) A release mid-hold: the blow starts on the release frame, from the
            //     wind-up drawn, and the drawn cut has no pop.
            foreach (int tapFrames in new[] { 3, 6, 12 })
            {
                using var yard = new Yard(weapon);
                var drawn = new List<DrawnFrame>();
                int swungAt = -1;
                float reached = -1f;
                SwingCue first = default;

                Play(yard, new Script(PressAt: 6, ReleaseAt: 6 + tapFrames, JumpAt: 0, Frames: 6 + tapFrames + 10, false), null,
                    delegate (Yard y, int f)
                    {
                        Player o = y.Player;

                        if (f >= 3) drawn.Add(DrawnNow(y, kit));
                        // This keeps the last wind-up progress drawn before the blow, and stops
                        // updating once the swing starts.
                        if (swungAt < 0 && !o.IsSwinging && o.Cue.Smash == SmashPhase.Gather) reached = o.Cue.SmashProgress;
                        if (swungAt < 0 && o.IsSwinging) { swungAt = f; first = o.Cue; }
                    });

                string cur = $"{id}, a tap of {tapFrames * Frame60:0.00} s";

                // The blow must start on exactly the release frame. Starting a frame late or early
                // both fail.
                if (swungAt != 6 + tapFrames)
                    return Say($"{cur}: the blow started on frame {swungAt - 6} after the press - the release is frame {tapFrames}");
                if (reached <= 0f)
                    return Say($"{cur}: no wind-up was drawn before the release");

                // The blow's entry is the wind-up the press drew, at full weight.
                if (first.Entry.Kind != EntryKind.Smash || first.EntryWeight < 0.999f)
                    return Say($"{cur}: the blow starts from {first.Entry.Kind} at weight {first.EntryWeight:0.00} - the wind-up on the screen is not where it sets off from");

                // The entry is the last wind-up drawn, one frame's step on.
                float windUpStep60 = config.AirSmashWindUpShare * Frame60 / config.AirSmashHoldSeconds;

                // The blow's entry is expected one frame's step past the last drawn wind-up,
                // because the release frame advances the wind-up once more before handing over.
                if (!Near(first.Entry.Progress, reached + windUpStep60, 1e-4f))
                    return Say($"{cur}: the blow's entry is the wind-up at {first.Entry.Progress:0.0000}, the last drawn was {reached:0.0000} and a frame's step {windUpStep60:0.0000}");

                // Drawing starts at frame 3, so the release frame 6 + tapFrames is at index 3 +
                // tapFrames. The span checked is tapFrames + 6 frames from the press's index.
                string longer = PopIn(drawn, 3, tapFrames + 6);

                if (longer != null) return Say($"{cur}: {longer}");
            }

            // (h) The body's trace: with and without the wind-up, side by side.
            WindUpTrace standing = Trace(weapon, config);
            // The same run with the wind-up turned off. The wind-up must be drawing only, so
            // position, timing and stamina have to match frame for frame.
            WindUpTrace noWindUp = Trace(weapon, With(c => c.AirSmashWindUpShare = 0f));

            if (noWindUp.DrewBefore)
                return Say($"{id}: with airSmashWindUpShare 0 the cue still drew a phase before the smash - the dial does not turn the wind-up off");
            if (!standing.DrewBefore)
                return Say($"{id}: with the wind-up on the cue drew no phase before the smash");

            // Both traces run the same script with the same frame count, so the lists are the same
            // length and compared index by index.
            for (int i = 0; i < standing.Positions.Count; i++)
            {
                // Exact equality is used here. Any drift, even from float rounding, counts as the
                // drawing having moved the body.
                if (standing.Positions[i] != noWindUp.Positions[i])
                    return Say($"{id}: frame {i}: the body is at {standing.Positions[i]} with the wind-up and {noWindUp.Positions[i]} without - the drawing moved the body");
            }

            if (standing.Begun != noWindUp.Begun || standing.GatherFrames != noWindUp.GatherFrames ||
                standing.Stamina != noWindUp.Stamina)
                return Say($"{id}: the smash began on frame {standing.Begun} / {noWindUp.Begun}, gathered {standing.GatherFrames} / {noWindUp.GatherFrames} frames, left {standing.Stamina} / {noWindUp.Stamina} stamina, with the wind-up / without");

            // (i) With the weapon put away: the press takes it out and draws the
            //     wind-up, and it cannot be put away again mid-hold.
            using (var yard = new Yard(weapon))
            {
                if (!yard.Player.TryToggleSheathe()) return Say($"FLOOR: {id}: the weapon could not be put away");
                // The sheathing motion is ticked until it finishes and the weapon is stowed, for
                // at most one second of frames.
                for (int f = 0; f < 60 && (yard.Player.Sheathing || !yard.Player.WeaponStowed); f++)
                    yard.Frame(Frame60, held: false);
                if (!yard.Player.WeaponStowed) return Say($"FLOOR: {id}: the weapon never reached its place");

                var drawn = new List<DrawnFrame>();
                float onThePress = -1f, atBegin = -1f;
                bool outOnThePress = false, putAway = false;
                int dived = -1;

                Play(yard, new Script(PressAt: 6, ReleaseAt: int.MaxValue, JumpAt: 0, Frames: 6 + holdFrames + 24, false), null,
                    delegate (Yard y, int f)
                    {
                        Player o = y.Player;

                        if (f >= 6 && dived < 0) drawn.Add(DrawnNow(y, kit));
                        if (f == 6)
                        {
                            onThePress = o.Cue.Smash == SmashPhase.Gather ? o.Cue.SmashProgress : -1f;
                            outOnThePress = !o.WeaponStowed;
                        }
                        // An attempt to put the weapon away partway through the hold. It must be
                        // refused for the check to pass.
                        if (f == 10) putAway = o.TryToggleSheathe();
                        if (atBegin < 0f && o.Smash == SmashPhase.Gather) atBegin = o.SmashProgress;
                        if (dived < 0 && o.Smash == SmashPhase.Dive) dived = f;
                    });

                string cur = id + ", put away";

                if (!outOnThePress) return Say($"{cur}: the air press left the weapon in its place - every press takes it out");
                if (onThePress <= 0f) return Say($"{cur}: the press's own frame drew no wind-up");
                if (putAway) return Say($"{cur}: an H in the hold was taken - the wind-up holds the hands");
                if (atBegin < 0f || dived < 0) return Say($"{cur}: the hold never smashed and dived");
                if (!Near(atBegin, config.AirSmashWindUpShare,
                        config.AirSmashWindUpShare * Frame60 / config.AirSmashHoldSeconds + 1e-4f))
                    return Say($"{cur}: the gather began at {atBegin:0.000}, not on from the wind-up's {config.AirSmashWindUpShare:0.00}");
                // Drawing here starts at the press, so index 0 is the press. The span checked is
                // the frames from the press up to the dive.
                string popped = PopIn(drawn, 0, dived - 6);
                if (popped != null) return Say($"{cur}: {popped}");
            }

            // (g) The jump's tuck lets go over the wind-up into the gather: on the
            //     smash's first frame the hanging is fading, it is gone by the dive,
            //     and no frame-to-frame step of the drawn legs is well past its
            //     neighbours'.
            using (var yard = new Yard(weapon))
            {
                var drawnLegs = new List<DrawnLegs>();
                int begun = -1, dived = -1;
                bool fadingAtBegin = false, goneByDive = false, tuckedBefore = false;

                Play(yard, new Script(PressAt: 6, ReleaseAt: int.MaxValue, JumpAt: 0, Frames: 6 + holdFrames + 24, false), null,
                    delegate (Yard y, int f)
                    {
                        // The entity update is what advances the animation clock, which the other
                        // loops do not call. Without it the jump clip's weight would never fade.
                        y.Tick(Frame60); // the entities' update, as the game runs it every frame

                        Player o = y.Player;
                        if (f == 5)
                            tuckedBefore = o.Animation.Is("jump") && o.Animation.Weight > 0.99f; // the jump's tuck, in full

                        // The drawn legs from the third frame until the dive.
                        if (f >= 3 && dived < 0) drawnLegs.Add(LegsNow(y, kit));

                        if (begun < 0 && o.Smash == SmashPhase.Gather)
                        {
                            begun = f;
                            // On the smash's first frame the jump must still be playing and be
                            // fading. A clip that is already stopped means the legs snapped, and
                            // one that is not fading means it was left on.
                            fadingAtBegin = o.Animation.Is("jump") && o.Animation.FadingOut;
                        }
                        if (dived < 0 && o.Smash == SmashPhase.Dive)
                        {
                            dived = f;
                            goneByDive = !o.Animation.Is("jump");
                        }
                    });

                string cur = id + ", the tuck";

                if (!tuckedBefore) return Say($"FLOOR: {cur}: the jump's tuck was not on in full before the press");
                if (begun < 0 || dived < 0) return Say($"FLOOR: {cur}: the hold never smashed and dived");
                if (!fadingAtBegin)
                    return Say($"{cur}: on the smash's first frame the jump's tuck is not letting go - it was stopped (a snap of the legs) or left on");
                if (!goneByDive)
                    return Say($"{cur}: the jump's tuck is still on when the dive begins - it lets go over the gather");

                var steps = new List<float>();
                for (int i = 1; i < drawnLegs.Count; i++)
                {
                    steps.Add(MathF.Max(Between(drawnLegs[i - 1].Left, drawnLegs[i].Left),
                                        Between(drawnLegs[i - 1].Right, drawnLegs[i].Right)));
                }

                for (int i = 0; i < steps.Count; i++)
                {
                    // Each frame's leg step is compared with the larger of its two neighbours; a
                    // missing neighbour at either end counts as zero. A step above 1.5 times that
                    // plus 0.02 rad counts as a pop.
                    float neighbour = MathF.Max(i > 0 ? steps[i - 1] : 0f, i + 1 < steps.Count ? steps[i + 1] : 0f);
                    if (steps[i] > 1.5f * neighbour + 0.02f)
                        return Say($"{cur}: the drawn legs step {steps[i]:0.000} rad from frame {i - 3} to {i - 2} after the press (the smash began on {begun - 6}) against their neighbours' {neighbour:0.000} - a pop");
                }

                // steps.Max throws when the list is empty. The dive check just above means the
                // legs list already has frames in it.
                widestJumpStep = MathF.Max(widestJumpStep, steps.Max());
            }
        }

        // (j) THE CLOCK THE FADE RIDES — the checks of AnimationClock.FadeOut, on the
        //     jump clip alone.
        AnimationClip jump = AnimationLibrary.TryGet("jump") ??
                             throw new InvalidOperationException("no jump clip");
        var clock = new AnimationClock();
        var events = new List<AnimEvent>();
        float before, justStarted, halfway, ending;

        clock.Start(jump);
        // Eighteen ticks let the clip reach full weight before the fade is asked for.
        for (int i = 0; i < 18; i++) clock.Tick(Frame60, events);
        before = clock.Weight;

        clock.FadeOut(0.1f);                 // started from where it was, not snapped back
        justStarted = clock.Weight;
        for (int i = 0; i < 3; i++) clock.Tick(Frame60, events);

        // A second FadeOut with a longer time is asked for mid-fade. The weight read straight
        // after is expected to be about 0.5.
        clock.FadeOut(1f);                   // asked again a few frames in: the weight
        halfway = clock.Weight;              // then (the eased curve, 0.5 of it)

        for (int i = 0; i < 2; i++) clock.Tick(Frame60, events);
        ending = clock.Weight;               // a frame short of the end: still a sliver

        for (int i = 0; i < 2; i++) clock.Tick(Frame60, events);

        if (!Near(before, 1f, 1e-5f) || !Near(justStarted, before, 1e-5f))
            return Say($"the clock's weight is {before:0.000} before the fade and {justStarted:0.000} as it starts - a fade starts from the weight it had");
        if (!Near(halfway, 0.5f, 0.02f))
            return Say($"halfway through a fade (and asked again with a longer one) the weight is {halfway:0.000}, not 0.5 - eased, at its own pace");
        // The weight must be above zero and no more than 0.1 one frame before the end. It must not
        // have reached zero yet, because the clip stops only when the fade has run.
        if (ending > 0.1f || ending <= 0f)
            return Say($"a frame short of the fade's end the weight is {ending:0.000} - it eases out to nothing");
        if (clock.IsPlaying) return Say("the clip is still playing once its fade has run");

        clock.Start(jump);
        clock.FadeOut(0f);         // a fade of no time stops the clip
        if (clock.IsPlaying) return Say("FadeOut(0) did not stop the clip");
        clock.Start(jump);         // …and the clip, started again
        if (clock.FadingOut) return Say("a clip started again is still fading");

        Console.WriteLine($"    {string.Join("; ", witnessed)}; the widest step of a drawn leg {widestLegStep:0.000} rad ({worstLengthLeg}), {widestJumpStep:0.000} rad with the jump's tuck letting go over the gather; the clock's fade eases to nothing and stops");
        return true;
    }

    /// <summary>Runs the held press under the given tuning and records where the body
    /// was every frame, the frame the gather began, how many frames it gathered, the
    /// stamina left, and whether the cue drew a phase before the smash.</summary>
    private static WindUpTrace Trace(ItemDefinition weapon, CombatConfig config) =>
        Under(config, () =>
        {
            using var yard = new Yard(weapon);
            var positions = new List<Vector3>();
            int begun = -1, gatherFrames = 0;
            bool drewBefore = false;

            Play(yard, new Script(PressAt: 6, ReleaseAt: int.MaxValue, JumpAt: 0, Frames: 60, false), null,
                delegate (Yard y, int f)
                {
                    positions.Add(y.Player.Position);
                    if (y.Player.Smash == SmashPhase.None && f >= 6)
                        drewBefore |= y.Player.Cue.Smash != SmashPhase.None;
                    if (y.Player.Smash == SmashPhase.Gather)
                    {
                        gatherFrames++;
                        if (begun < 0) begun = f;
                    }
                });

            return new WindUpTrace(positions, begun, gatherFrames, yard.Player.Stamina, drewBefore);
        });

    /// <summary>Smashes with the stone shortsword from five metres up, held for the
    /// first 3000 of up to 4000 steps of 1/240 s, until it has struck and settled;
    /// returns the seconds spent gathering and the seconds spent landing and
    /// recovering.</summary>
    internal static (float, float) SmashSeconds(bool enraged)
    {
        // Quarter-frame steps, so that phase lengths are counted finer than 60 Hz allows.
        const float Frame240 = 1f / 240f;

        using (var yard = new Yard(Weapon("stone_shortsword"), null, 5f))
        {
            if (enraged) yard.Player.AddStatus(StatusKind.Enraged, 1f, 60f);
            yard.Press();

            int gathering = 0, landing = 0;
            for (int f = 0; f < 4000; f++)
            {
                // The attack is held for the first 3000 steps, which is 12.5 s, and released after
                // that.
                yard.Frame(Frame240, held: f < 3000);
                if (yard.Player.Smash == SmashPhase.Gather) gathering++;
                if (yard.Player.Smash is SmashPhase.Impact or SmashPhase.Recover) landing++;
                // The loop stops once the smash has struck and returned to idle. Otherwise it runs
                // the full 4000 steps.
                if (yard.Impacts > 0 && yard.Player.Smash == SmashPhase.None) break;
            }

            // Step counts turn into seconds. For example, 120 gather steps × 1/240 s gives 0.5 s.
            return (gathering * Frame240, landing * Frame240);
        }
    }

    /// <summary>Flat ground: stone below Top, air from it up.</summary>
    private sealed class Ground : IVoxelSource
    {
        /// <summary>The top face of the ground (y = 64).</summary>
        public const float Top = 64f;

        public BlockType GetBlock(int wx, int wy, int wz) => wy < Top ? BlockType.Stone : BlockType.Air;
        public bool IsLoaded(int wx, int wy, int wz) => true;
    }

    /// <summary>Stone below y = 56, water from there up to the ground's top, air above.</summary>
    private sealed class Lake : IVoxelSource
    {
        public BlockType GetBlock(int wx, int wy, int wz) =>
            wy >= 56 ? (wy < Ground.Top ? BlockType.Water : BlockType.Air) : BlockType.Stone;
        public bool IsLoaded(int wx, int wy, int wz) => true;
    }

    /// <summary>A sound sink that only records the names of the sounds played.</summary>
    private sealed class Recorder : ISoundSink
    {
        public readonly List<string> Played = new List<string>();

        public void Play(string name, float volume = 1f, float pitch = 1f) => Played.Add(name);
        public void PlayAt(string name, Vector3 position, float volume = 1f, float pitch = 1f) => Played.Add(name);
        public int PlayIn(string name, float seconds, float volume = 1f, float pitch = 1f) => 0;
        public void Cancel(int ticket) { }
    }

    /// <summary>A player on the given ground, with an entity manager beside it, driven
    /// frame by frame the way the game does.</summary>
    private sealed partial class Yard : IDisposable
    {
        public int Impacts;
        public int Refusals;
        public int Frames;
        public SmashImpact? LastImpact;
        public float PressSpend;
        public float SmashSpend;

        public EntityManager Entities { get; }
        public Player Player { get; }
        public IVoxelSource World { get; }
        public VoxelWorld MobWorld { get; }

        private readonly string _scratch = Path.Combine(Path.GetTempPath(), "belnozo_airsmash_" + Guid.NewGuid());

        public readonly Dictionary<SmashPhase, int> FirstFrame = new Dictionary<SmashPhase, int>();

        public Yard(ItemDefinition weapon, IVoxelSource? world = null, float? startHeightMetres = null)
        {
            World = world ?? Flat;
            // The mob world only hosts the entity manager. No GL context is given here, so nothing
            // is drawn.
            MobWorld = new VoxelWorld((GL)null, 4242);
            // The item database files go to a scratch folder under the temp path with a new GUID,
            // so separate yards never share files.
            Entities = new EntityManager(MobWorld, new ItemDatabase(_scratch, true), 7, null) { SuppressWildSpawns = true };
            Player = new Player { Position = new Vector3(200f, 64f, 200f) };
            if (weapon != null) Player.Equipment.Equip(weapon);

            // Twenty settling frames let the player land on the ground before any script runs.
            for (int i = 0; i < 20; i++) Step(Frame60);

            if (startHeightMetres is float metres)
                Player.TeleportTo(new Vector3(200f, 64f + WorldScale.ToVoxels(metres), 200f));
        }

        public void Step(float dt = Frame60, Vector3? wish = null, bool jump = false, bool sprint = false) =>
            Player.Update(World, dt, wish ?? Vector3.Zero, jump, sprint, false, 0f);

        public void Press()
        {
            float stamina = Player.Stamina;
            Player.AttackPressed();
            Player.TryAttack();
            PressSpend = stamina - Player.Stamina;
        }

        public void Frame(float dt = Frame60, bool held = false, bool jump = false, Vector3? wish = null,
                          bool? smashHeld = null, bool guard = false, bool sprint = false)
        {
            Step(dt, wish, jump, sprint);

            SmashPhase was = Player.Smash;
            float stamina = Player.Stamina;
            // An explicit smashHeld overrides held, so a script can hold the smash while letting
            // go of the attack.
            Player.TickAirSmash(dt, smashHeld ?? held, World);
            if (was == SmashPhase.None && Player.Smash == SmashPhase.Gather)
                SmashSpend = stamina - Player.Stamina;
            // Only the first frame each phase is entered is kept. Later returns to the same phase
            // are ignored.
            if (Player.Smash != was && !FirstFrame.ContainsKey(Player.Smash))
                FirstFrame[Player.Smash] = Frames;

            if (Player.TakeSmashImpact() is SmashImpact impact)
            {
                Impacts++;
                LastImpact = impact;
                Entities.ResolveAirSmash(Player, in impact);
            }
            if (Player.TakeSmashRefused())
            {
                Refusals++;
                Entities.SmashRefusedFor(Player);
            }

            Player.KeepGuard(guard);
            // A held button retries the attack every frame. Without it, only a buffered press is
            // retried.
            if (held) Player.TryAttack();
            else if (Player.AttackBuffered) Player.TryAttack();

            Entities.TickPlayerSwing(Player, Ahead);
            Frames++;
        }

        public void Tick(float dt = Frame60) => Entities.Update(dt, Player);

        /// <summary>The body's height above the ground, in metres.</summary>
        public float Height => (Player.Position.Y - 64f) * 0.5f;

        /// <summary>How many "TOO TIRED" texts are floating.</summary>
        public int TooTired => Entities.Texts.Count(t => t.Text == "TOO TIRED");
    }
}
