/*
 * Drives a player body through scripted frames in a test yard to check when the air smash must not
 * start and how the attack button interacts with it. A1Exclusions first shows that a control jump
 * smashes, then replays the jump with one blocking condition applied partway through.
 * A1ConsumedHold tracks SwingId across the landing and recovery for each reference weapon to see
 * whether a held, re-pressed or released button throws ground swings. Record samples a Script
 * frame by frame into Seen snapshots. Messages that begin with FLOOR mean the setup never reached
 * the situation being tested.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Core;

public static partial class AirSmashSelfTest
{
    /// <summary>
    /// Refusals: a control jump with the sword smashes, then each condition is
    /// applied to the same body three frames in, and none of them may arm the
    /// smash, spend on it or be refused.
    /// </summary>
    private static bool A1Exclusions()
    {
        ItemDefinition tool = Weapon("stone_shortsword");
        using (Yard control = new(tool, null, null))
        {
            // The control runs under the current tuning, not the zero-height tuning used below.
            Play(control, new Script(6, int.MaxValue, 0, 90, false), null, null);
            // Without a dive here every refusal row would pass without testing anything, so this
            // is reported as a setup failure.
            if (!control.FirstFrame.ContainsKey(SmashPhase.Dive))
            {
                return Say("FLOOR: the control jump with no condition did not smash");
            }
        }

        // The carpenter's trade tool is set as HeldTool while the sword stays equipped, so the
        // body holds something other than its weapon.
        ItemDefinition borrowed = TradeJobs.ToolOf(JobTrade.Carpenter);
        // A food item given the main-hand slot, so it can be equipped over the sword.
        ItemDefinition meal = new() { Id = "check_meal_p9", Name = "Meal", Category = ItemCategory.Food, Slot = EquipSlot.MainHand, Food = new FoodBlueprint() };
        (string Label, ItemDefinition Tool, IVoxelSource Source, float? Height, Action<Yard> Apply)[] refusals =
        {
            ("the bare hand", null, null, null, _ => { }),
            ("a bow", Rigs.Stock(Archetype.Bow), null, null, _ => { }),
            ("a musket", Rigs.Stock(Archetype.Musket), null, null, _ => { }),
            ("a meal in the hand", tool, null, null, yard => yard.Player.Equipment.Equip(meal)),
            ("a rider", tool, null, null, yard => yard.Player.Riding = true),
            ("a swimmer", tool, new Lake(), 0.6f, _ => { }),
            ("a flyer", tool, null, null, yard => yard.Player.FlyMode = true),
            ("one dodging", tool, null, null, yard => yard.Player.TryDodge(Vector3.Zero, 0f, true)),
            ("a guard raised", tool, null, null, yard => yard.Player.HoldBlock(true)),
            ("an aim", tool, null, null, yard => yard.Player.SetAiming(true)),
            ("a stunned body", tool, null, null, yard => yard.Player.StunForTest(30f)),
            ("a borrowed tool", tool, null, null, yard => yard.Player.HeldTool = borrowed)
        };
        // The minimum smash height is set to zero, so height is not what stops a row's smash; the
        // condition is.
        CombatConfig rung = With(config => config.AirSmashMinHeightMetres = 0f);
        // Only the swimmer row sets a voxel source and start height, putting the body in a Lake at
        // 0.6. The bare hand, bow and musket rows block the smash through the tool alone.
        foreach ((string Label, ItemDefinition Tool, IVoxelSource Source, float? Height, Action<Yard> Apply) in refusals)
        {
            using Yard yard = new(Tool, Source, Height);
            // The flag makes Apply run once, on frame 3, even if the callback is reached again.
            bool applied = false;
            Under(rung, () =>
            {
                Play(yard, new Script(6, int.MaxValue, Height.HasValue ? -1 : 0, 70, false), (y, f) =>
                {
                    if (f == 3 && !applied) { applied = true; Apply(y); }
                }, null);
                return true;
            });
            // Any Dive entry in FirstFrame counts as a smash, however short.
            if (yard.FirstFrame.ContainsKey(SmashPhase.Dive)) { return Say($"{Label} smashed"); }
            // A blocked smash must leave no trace: spend must be zero within 0.0001 and the
            // refusal counter untouched, so a condition that arms the smash and then cancels it
            // still fails.
            if (!Near(yard.SmashSpend, 0f, 0.0001f) || yard.Refusals != 0)
            {
                return Say($"{Label}: the smash that never was spent {Cost(yard.SmashSpend)} and was refused {yard.Refusals} times");
            }

            // The row is void only if the body was neither flagged as swimming nor at least half
            // submerged.
            if (Label == "a swimmer" && !yard.Player.IsSwimming && yard.Player.Submersion < 0.5f)
            {
                return Say($"FLOOR: the swimmer was never in the water");
            }
        }

        Console.WriteLine($"    {refusals.Length} conditions on a body that would otherwise smash (the control did): none arms, spends or is refused");
        return true;
    }

    /// <summary>
    /// The hold a smash consumes: the button held through the landing and the
    /// recovery throws no ground swing; a fresh press before the recovery's
    /// commit is refused and stays refused while held, one past it hurries the
    /// recovery home and swings where it ends; and a press the dive refused,
    /// held through the landing, throws nothing either.
    /// </summary>
    private static bool A1ConsumedHold()
    {
        CombatConfig config = CombatTuning.Current;
        // The second tuple element is not used here.
        foreach (var (weapon, _) in FourWeapons)
        {
            using (Yard yard = new(Weapon(weapon), null, 5f))
            {
                int swingsAtLanding = -1;
                // The button is never released within the 160 frames, so any SwingId change after
                // the first Impact frame is a ground swing thrown by the held button.
                Play(yard, new Script(2, int.MaxValue, -1, 160, false), null, (y, f) =>
                {
                    // Only the first Impact frame is sampled; it fixes the swing count the landing
                    // started from.
                    if (swingsAtLanding < 0 && y.Player.Smash == SmashPhase.Impact) { swingsAtLanding = y.Player.SwingId; }
                });
                if (swingsAtLanding < 0) { return Say($"FLOOR: {weapon}: the held smash never landed"); }
                if (yard.Player.SwingId != swingsAtLanding)
                {
                    return Say($"{weapon}: the hold the smash consumed threw {yard.Player.SwingId - swingsAtLanding} ground swings after the landing, with the button still down");
                }

                if (yard.Player.Smash != SmashPhase.None) { return Say($"FLOOR: {weapon}: the smash was still running 160 frames on"); }
            }

            // Two-handed swing sets stretch the recovery by AirSmashTwoHandScale. For example, 2 s
            // scaled by 1.25 gives 2.5 s; left below is measured against this total.
            float recovery = config.AirSmashRecoverSeconds * (SwingSets.BothHands(SwingSets.Of(Weapon(weapon))) ? config.AirSmashTwoHandScale : 1f);
            float cutLead = config.SwingCutLeadSeconds;
            foreach ((float after, bool pastCommit) in new[] { (0.15f, false), (config.AirSmashRecoverCommitSeconds + 0.04f, true) })
            {
                using Yard yard = new(Weapon(weapon), null, 5f);
                int lastFrame = 90;
                bool pressed = false;
                int swingBefore = 0;
                float left = 0f;
                for (int f = 0; f < 200; f++)
                {
                    if (f == 2) { yard.Press(); }
                    bool held = f >= 2 && !pressed;
                    bool recovering = !pressed && yard.Player.Smash is SmashPhase.Impact or SmashPhase.Recover;
                    // Once Impact or Recover has run for `after` seconds, one frame passes with
                    // the button up, so the next Press is fresh and not part of the continuing
                    // hold.
                    if (recovering && yard.Player.SmashSeconds >= after)
                    {
                        yard.Frame(Frame60, false);
                        swingBefore = yard.Player.SwingId;
                        // Recovery time still left at the press; for example, 2.5 s minus a
                        // SmashSeconds of 0.6 leaves 1.9 s.
                        left = recovery - yard.Player.SmashSeconds;
                        yard.Press();
                        pressed = true;
                        break;
                    }

                    yard.Frame(Frame60, held);
                    lastFrame = f;
                }

                if (!pressed) { return Say($"FLOOR: {weapon}: the recovery was never reached ({lastFrame})"); }

                // Read right after Press, before any frame runs, so it catches a press that ends
                // the smash or swings at once.
                bool cutAtOnce = yard.Player.Smash == SmashPhase.None || yard.Player.IsSwinging;
                int swungAt = -1;
                SmashPhase phaseAtSwing = SmashPhase.None;
                // The button is held for up to 72 frames; the first frame whose SwingId differs is
                // kept, along with the smash phase at that moment.
                for (int f = 0; f < 72 && swungAt < 0; f++)
                {
                    yard.Frame(Frame60, true);
                    if (yard.Player.SwingId != swingBefore)
                    {
                        swungAt = f;
                        phaseAtSwing = yard.Player.Smash;
                    }
                }

                if (pastCommit)
                {
                    // With two frames or less left, hurrying the recovery cannot be told apart
                    // from it simply finishing.
                    if (left <= 2f * Frame60)
                    {
                        return Say($"FLOOR: {weapon}: the recovery had only {left:0.000} s left at the press - nothing to wait for");
                    }

                    if (cutAtOnce)
                    {
                        return Say($"{weapon}: a fresh press {after:0.00} s after the landing (past the {config.AirSmashRecoverCommitSeconds:0.00} s commit) cut the recovery on its own frame{(yard.Player.IsSwinging ? " and swung from the carry" : "")} - it is to hurry the recovery home ({left:0.000} s were left) and swing from there");
                    }

                    if (swungAt < 0) { return Say($"{weapon}: a fresh press past the commit never swung"); }
                    if (phaseAtSwing != SmashPhase.None)
                    {
                        return Say($"{weapon}: the press's blow started with the smash still {phaseAtSwing} - it starts where the recovery ends");
                    }

                    // swungAt counts from zero, so swungAt+1 frames have passed. The blow must
                    // start within the smaller of left and cutLead, plus 1.5 frames of slack. For
                    // example, with 1.9 s left and a 0.2 s lead, the bound is 0.2 s plus 1.5
                    // frames.
                    if ((swungAt + 1) * Frame60 > MathF.Min(left, cutLead) + (1.5f * Frame60))
                    {
                        return Say($"{weapon}: the press's blow started {(swungAt + 1) * Frame60:0.000} s after it ({left:0.000} s of the recovery were left) - the recovery is hurried home in at most swingCutLeadSeconds ({cutLead:0.00} s)");
                    }
                }
                else
                {
                    if (cutAtOnce)
                    {
                        return Say($"{weapon}: a fresh press {after:0.00} s after the landing (before the commit) {(yard.Player.IsSwinging ? "swung" : "cancelled the recovery")} - nothing cancels before airSmashRecoverCommitSeconds");
                    }

                    // A press refused before the commit and then held must have no effect for all
                    // 72 frames.
                    if (swungAt >= 0)
                    {
                        return Say($"{weapon}: a press made {after:0.00} s after the landing (before the commit) and refused, held on, swung {(swungAt + 1) * Frame60:0.000} s later - the press the smash refused joins the consumed hold until it is let go");
                    }

                    // One frame with the button up ends the hold; Press alone, with no frame run,
                    // must then raise SwingId.
                    yard.Frame(Frame60, false);
                    int swingAfterRelease = yard.Player.SwingId;
                    yard.Press();
                    if (yard.Player.SwingId == swingAfterRelease)
                    {
                        return Say($"{weapon}: a press made after the consumed hold was let go did not swing");
                    }
                }
            }

            using (Yard yard = new(Weapon(weapon), null, 5f))
            {
                // Pressed before the first frame and held on every frame of the loop.
                yard.Press();
                bool repressed = false;
                int swingBefore = 0;
                int landedAt = -1;
                for (int f = 0; f < 140; f++)
                {
                    // Partway into the dive, the button is let go for one frame and pressed again,
                    // so the dive refuses it.
                    if (!repressed && yard.Player.Smash == SmashPhase.Dive && yard.Player.SmashSeconds > SeekFloatMetres)
                    {
                        yard.Frame(Frame60, false);
                        swingBefore = yard.Player.SwingId;
                        yard.Press();
                        repressed = true;
                    }

                    yard.Frame(Frame60, true);
                    if (landedAt < 0 && yard.Player.Smash == SmashPhase.Impact) { landedAt = f; }
                }

                if (!repressed || landedAt < 0) { return Say($"FLOOR: {weapon}: the dive was not re-pressed or never landed"); }
                if (yard.Player.Smash != SmashPhase.None) { return Say($"FLOOR: {weapon}: the smash was still running long after the landing"); }
                // The comparison is against the SwingId at the re-press, so any swing from the
                // landing or recovery while that press is held fails.
                if (yard.Player.SwingId != swingBefore)
                {
                    return Say($"{weapon}: a press the dive refused, held through the landing, threw {yard.Player.SwingId - swingBefore} ground swings - it joins the consumed hold");
                }
            }
        }

        Console.WriteLine("    every reference weapon: the held button through the landing and a 2.5 s recovery throws no swing; a press refused in the dive or the commit and held on throws none either; let go and pressed afresh before the commit it is refused, after it the recovery is hurried home and the blow starts where it ends");
        return true;
    }

    /// <summary>
    /// Runs a script frame by frame and keeps what the body showed after each.
    /// </summary>
    private static List<Seen> Record(Yard yard, Script script, Func<int, Vector3?> wish = null)
    {
        List<Seen> seen = new();
        for (int f = 0; f < script.Frames; f++)
        {
            // The press comes before that frame's step, so the press frame is already counted as
            // held.
            if (f == script.PressAt) { yard.Press(); }
            // A negative PressAt means no hold at all. ReleaseAt is exclusive, so int.MaxValue
            // keeps the button down for the whole run.
            bool held = script.PressAt >= 0 && f >= script.PressAt && f < script.ReleaseAt;
            // Without a wish callback, every frame passes null.
            yard.Frame(Frame60, held, f == script.JumpAt, wish?.Invoke(f));
            Player player = yard.Player;
            // Each snapshot keeps its frame index, so callers can match it to the script's
            // timings.
            seen.Add(new Seen(player.Smash, player.Position.Y, player.Velocity.Y, player.OnGround, player.SmashProgress, Horizontal(player.Velocity), f));
        }

        return seen;
    }
}
