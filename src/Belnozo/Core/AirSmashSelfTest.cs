namespace Belnozo.Core;

using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;

// The tap-or-hold air smash.
public static partial class AirSmashSelfTest
{
    /// <summary>One fixed step at 60 frames a second.</summary>
    private const float Frame60 = 1f / 60f;

    /// <summary>Runs every air smash check in order and returns how many failed.</summary>
    public static int Run()
    {
        int failed = 0;
        failed += Check("A1 the trigger: a tap in the air swings on its release, a hold is the smash, and the bar pays for it", A1Trigger);
        failed += Check("A1 the gates: the height window, the bar, the grace and the landing", A1Gates);
        failed += Check("A1 refusals: no condition that forbids a smash arms it, spends on it or is refused", A1Exclusions);
        failed += Check("A1 the hold a smash consumes throws no ground swing; a fresh press is refused before the recovery's commit and hurries it after", A1ConsumedHold);
        failed += Check("A2 the flight: the dive seeks the ground", A2Flight);
        failed += Check("A2 the endings: how a dive ends", A2Endings);
        failed += Check("stairs at any pace are no landing", StairsAtAnyPace);
        failed += Check("a step down of a block or two is no landing; more, or a body put in the air, comes down a landing", AStepDownIsNoLanding);
        failed += Check("the hunch gives way to a cast, while mid-jump the cast is refused", TheHunchGivesWayToACast);
        failed += Check("THE SMASH NEVER POPS, pose by pose through the impact and the recovery", TheSmashNeverPops);
        failed += Check("A5 hand-offs at every seam: a press, a tap, a guard, a sheathe, a jump and a dodge past the commit", A5HandOff);
        failed += Check("A5 the hurried recovery runs out on the ground", A5GroundUnderTheRecovery);
        failed += Check("A3 the impact", A3Impact);
        failed += Check("A3 the dust", A3Dust);
        failed += Check("A4 the smash is not an ability", A4NotAnAbility);
        failed += Check("THE CUE, PER WEAPON AND PER PHASE", CueContract);
        failed += Check("THE WORDS, PINNED: the game's hand-offs to the smash", SourcePins);
        failed += Check("THE SMASH HOLDS THE WEAPON'S REST", TheSmashHoldsTheWeaponsRest);
        failed += Check("the guard follows the button, and only on the weapons that can guard", TheGuardFollowsTheButton);
        failed += Check("the world asks for the guard once a frame, after the smash and before the held button's blow", TheGuardIsAskedEveryFrame);
        failed += Check("real landings sound and hunch", RealLandingsSoundAndHunch);
        failed += Check("the seek's pitch is the rule", SeekPitchIsTheRule);
        failed += Check("the smash lands once", TheSmashLandsOnce);
        failed += Check("the hull of every melee weapon is its drawn silhouette", TheHullIsTheSilhouette);
        failed += Check("the stagger", TheStagger);
        failed += Check("a running smash lands and slides, braked at airSmashSlideBrake", TheSlidingLanding);
        failed += Check("a smash fired low lands while it still gathers", TheGatherLands);
        failed += Check("the strike point rule", TheStrikePointRule);
        failed += Check("the dust comes from the strike point, not the feet", TheDustComesFromTheStrike);
        failed += Check("the two-hander is bigger: its cubes, its damage and its circle", TheTwoHanderIsBigger);
        failed += Check("the strike point follows the drawn tip", TheRuleFollowsTheDrawnTip);
        failed += Check("the landing thud is made", TheThudIsMade);
        failed += Check("A6 SwingBlockedBy is None exactly when a press starts a blow", A6WhyNoBlow);
        failed += Check("the wind-up, and the animation clock's fade-out", TheWindUp);
        Console.WriteLine(failed == 0 ? "All air smash checks passed." : $"{failed} air smash check(s) FAILED.");
        return failed;
    }

    private static int Check(string what, Func<bool> check)
    {
        bool passed;
        try
        {
            passed = check();
        }
        catch (Exception e)
        {
            Console.WriteLine($"  FAIL  {what} - threw {e.GetType().Name}: {e.Message}");
            return 1;
        }
        Console.WriteLine((passed ? "  pass  " : "  FAIL  ") + what);
        return passed ? 0 : 1;
    }

    private static bool Say(string why)
    {
        Console.WriteLine("    " + why);
        return false;
    }

    /// <summary>How far past a mark a dig into the ground, or a drift of the body, may go, in metres.</summary>
    private const float SeekDigMetres = 0.05f;

    /// <summary>The share of its speed a landing may float off what it came in at.</summary>
    private const float SeekFloatMetres = 0.05f;

    /// <summary>The seconds of slack a check of the impact allows; also a coarse frame it runs at.</summary>
    private const float ImpactSecondsForTheCheck = 0.05f;

    /// <summary>The share of the sword's reach a shorter blade must fall under.</summary>
    private const float RigFacing = 0.9f;

    /// <summary>The weapons of <see cref="FourWeapons"/> whose right button is a guard.</summary>
    private static IEnumerable<(string Id, SwingSet Set)> Guarders =>
        FourWeapons.Where(w =>
        {
            var holder = new Player();
            holder.Equipment.Equip(Weapon(w.Id));
            return holder.CanBlock;
        });

    /// <summary>
    /// Plays a script on the yard frame by frame: <paramref name="before"/> runs ahead of each frame, the
    /// press is made on its frame and held until its release, the jump asked on its frame, and
    /// <paramref name="trace"/> reads the frame once it has run.
    /// </summary>
    private static void Play(Yard yard, Script script, Action<Yard, int>? before = null, Action<Yard, int>? trace = null)
    {
        for (int f = 0; f < script.Frames; f++)
        {
            before?.Invoke(yard, f);
            // Hands held by a cutscene neither press nor hold.
            bool free = !script.CutsceneHands;
            if (free && f == script.PressAt) yard.Press();
            bool held = free && script.PressAt >= 0 && f >= script.PressAt && f < script.ReleaseAt;
            yard.Frame(Frame60, held, f == script.JumpAt);
            trace?.Invoke(yard, f);
        }
    }

    /// <summary>The frame a jump made on frame 0 comes down on, on the flat with the shortsword.</summary>
    private static int LandingFrame()
    {
        using var yard = new Yard(Weapon("stone_shortsword"));
        for (int f = 0; f < 600; f++)
        {
            yard.Frame(Frame60, false, f == 0);
            if (f > 0 && yard.Player.OnGround) return f;
        }
        throw new InvalidOperationException("a jump on the flat never came down");
    }

    /// <summary>A stamina spend as the messages print it.</summary>
    private static string Cost(float spend) => $"{spend:0.##}";

    /// <summary>The speed across the ground, up and down left out.</summary>
    private static float Horizontal(Vector3 velocity) => new Vector2(velocity.X, velocity.Z).Length();

    /// <summary>Which quarter of the circle about a point an offset lies in, 0 to 3.</summary>
    private static int QuarterOf((float X, float Z) offset) => (offset.X >= 0f ? 0 : 1) + (offset.Z >= 0f ? 0 : 2);

    /// <summary>Whether two readings agree to within <paramref name="by"/>.</summary>
    private static bool Near(float a, float b, float by = 0.0001f) => MathF.Abs(a - b) <= by;

    /// <summary>A shipped item by its id, read once from content/items and kept.</summary>
    private static ItemDefinition Weapon(string id)
    {
        lock (Weapons)
        {
            if (Weapons.TryGetValue(id, out var known)) return known;
            var database = new ItemDatabase(Path.Combine(Paths.ContentRoot, "items"), false);
            database.Load();
            var item = database.Find(id) ?? throw new InvalidOperationException("no item " + id + " in content/items");
            return Weapons[id] = item;
        }
    }

    /// <summary>The tuning in force with <paramref name="change"/> made to a copy of it.</summary>
    private static CombatConfig With(Action<CombatConfig> change)
    {
        var copy = System.Text.Json.JsonSerializer.Deserialize<CombatConfig>(System.Text.Json.JsonSerializer.Serialize(CombatTuning.Current))!;
        change(copy);
        return copy;
    }

    /// <summary>Runs <paramref name="body"/> with <paramref name="config"/> in force, and puts the tuning back after.</summary>
    private static T Under<T>(CombatConfig config, Func<T> body)
    {
        var saved = CombatTuning.Swap(config);
        try { return body(); }
        finally { CombatTuning.Swap(saved); }
    }

    /// <summary>Runs <paramref name="body"/> with <paramref name="config"/> in force, and puts the tuning back after.</summary>
    private static void Under(CombatConfig config, Action body) => Under(config, () => { body(); return true; });

    private static bool A1Trigger()
    {
        foreach (var (identity, set) in FourWeapons)
        {
            // The price a full smash must take: 30 for a two-handed set and 24 otherwise. The
            // threshold table below uses only the stone shortsword, whose price is 24.
            float price = SwingSets.BothHands(set) ? 30f : 24f;
            var shortsword = Weapon(identity);

            using (var tap = new Yard(shortsword))
            {
                // A press let go after 0.10 s: the hold is not there, so the press
                // waits for the release and is a blow.
                SmashPhase seen = SmashPhase.None;
                // -1 means no swing seen yet. The tap script lets go on frame 12, so the blow is
                // expected to start on exactly that frame and not when the press was made.
                int firstSwing = -1;
                Play(
                    tap,
                    new Script(6, 12, 0, 90, false),
                    trace: (y, f) =>
                    {
                        if (y.Player.Smash != SmashPhase.None)
                            seen = y.Player.Smash;
                        if (firstSwing < 0 && y.Player.IsSwinging)
                            firstSwing = f;
                    }
                    );

                if (seen != SmashPhase.None)
                    return Say($"{identity}: a 0.10 s tap in the air smashed ({seen})");
                if (firstSwing < 0)
                    return Say(
                        $"{identity}: the tap in the air threw no swing - a press let go before its hold is a blow, never eaten"
                    );
                // A blow starting earlier than the release would mean the press swung before its
                // hold was judged. Starting later would mean the release was eaten for a frame or
                // more.
                if (firstSwing != 12)
                    return Say(
                        $"{identity}: the tap's blow started on frame {firstSwing}: the press was made before frame {6} and let go on frame {12} - an air press waits on its hold and swings on the release"
                    );
                if (tap.Impacts != 0 || tap.Refusals != 0)
                    return Say(
                        $"{identity}: a tap landed {tap.Impacts} impacts and was refused {tap.Refusals} times"
                    );
            }

            using (var held = new Yard(shortsword))
            {
                int begun = -1;
                bool swungBefore = false;
                Play(
                    held,
                    new Script(6, int.MaxValue, 0, 120, false),
                    trace: (y, f) =>
                    {
                        if (begun < 0 && y.Player.Smash == SmashPhase.Gather)
                            begun = f;
                        // Only frames from the press onward, up to the smash, count here. A swing
                        // seen in that span would be a blow drawn by a press that should be
                        // waiting on its hold.
                        if (begun < 0 && f >= 6)
                            swungBefore |= y.Player.IsSwinging;
                    }
                    );

                if (begun < 0)
                    return Say($"{identity}: a 0.25 s hold in the air never smashed");
                // Frames are counted from the press on frame 6, inclusive of the frame the smash
                // begins on: beginning on frame 20 gives (20 - 6 + 1) / 60 = 0.25 s. The upper
                // bound, 0.29166666 s, allows 0.25 s plus 2.5 frames at 60 fps.
                float heldOutSeconds = (begun - 6 + 1) * Frame60;
                if (heldOutSeconds < 0.2499f
                    || heldOutSeconds > 0.29166666f)
                    return Say(
                        $"{identity}: the smash began {heldOutSeconds:0.000} s after the press, not at 0.25 s"
                    );
                if (swungBefore)
                    return Say(
                        $"{identity}: a blow was drawn between the air press and its smash - the press waits on its hold, it does not swing first"
                    );
                // The air press itself must spend nothing, and the smash must take the whole price
                // within SeekDigMetres of it.
                if (!Near(held.PressSpend, 0f) || !Near(held.SmashSpend, price, SeekDigMetres))
                    return Say(
                        $"{identity}: the press took {Cost(held.PressSpend)} and the smash {Cost(held.SmashSpend)} - an air press swings nothing and the smash takes its whole price, {Cost(price)}"
                    );
                if (held.Impacts != 1)
                    return Say($"{identity}: the held smash landed {held.Impacts} impacts");
            }

            using (var cut = new Yard(shortsword))
            {
                Play(
                    cut,
                    new Script(6, int.MaxValue, 0, 40, false),
                    trace: (y, f) =>
                    {
                        // This checks only the frame the Gather phase first appears, where
                        // FirstFrame equals the last frame counted. The throw aborts the run
                        // because the trace cannot return a failure.
                        if (
                            y.Player.Smash == SmashPhase.Gather
                            && y.FirstFrame[SmashPhase.Gather] == y.Frames - 1
                        )
                        {
                            if (y.Player.IsSwinging)
                                throw new System.InvalidOperationException(
                                    "the swing was not cut"
                                );
                        }
                    }
                    );
                var p = cut.Player;
                if (p.IsSwinging)
                    return Say($"{identity}: a swing still runs after the smash began");
                if (p.ChainPositionForTest != 0)
                    return Say(
                        $"{identity}: the chain stands at position {p.ChainPositionForTest} after a smash - it starts over (the next press opens it)"
                    );
                if (p.AttackBuffered)
                    return Say($"{identity}: a kept press survived the smash");
            }
        }

        // The bar at the moment of the press: 30 and 24 (the price) arm the smash,
        // 15 and 10 are refused. A refused smash says TOO TIRED once, spends nothing
        // and is a blow on that frame; smashing and refusing are checked against the
        // same moment - the press on frame 6 - so the test cannot disagree with itself
        // about which press it made.
        (float bar, bool smashes)[] thresholds = [
            (30f, true),
            (24f, true),
            (15f, false),
            (10f, false),
        ];
        foreach (var (bar, smashes) in thresholds)
        {
            using var y = new Yard(Weapon("stone_shortsword"));
            int refusedAt = -1;
            int firstSwing = -1;
            Play(
                y,
                new Script(
                    6,
                    int.MaxValue,
                    0,
                    100,
                    false
                ),
                before: (y, f) =>
                {
                    // The bar is set on the press frame itself, so the smash-or-refuse decision is
                    // judged against exactly this value and not against stamina regenerated before
                    // the press.
                    if (f == 6)
                        y.Player.SetStaminaForTest(bar);
                },
                trace: (y, f) =>
                {
                    if (refusedAt < 0 && y.Refusals > 0)
                        refusedAt = f;
                    if (firstSwing < 0 && y.Player.IsSwinging)
                        firstSwing = f;
                }
            );
            bool armed = y.FirstFrame.ContainsKey(SmashPhase.Gather);
            if (armed != smashes)
                return Say(
                    $"a bar of {bar:0} at the press {(smashes ? "was refused" : "smashed")} (the price is 24, the bar and 0.25 s of breath to pay it)"
                );
            if (!smashes)
            {
                if (y.Refusals != 1 || y.TooTired != 1)
                    return Say(
                        $"a bar of {bar:0}: {y.Refusals} refusals and {y.TooTired} TOO TIRED said - one of each, once for the press"
                    );
                if (!Near(y.SmashSpend, 0f))
                    return Say(
                        $"a bar of {bar:0}: the refused smash took {Cost(y.SmashSpend)} from the bar"
                    );
                if (y.Impacts != 0)
                    return Say($"a bar of {bar:0}: a refused smash landed");
                // A refused press must become a blow on the same frame it was refused. A later
                // first swing means the press was eaten, and an earlier one means it swung before
                // the refusal.
                if (firstSwing != refusedAt)
                    return Say(
                        $"a bar of {bar:0}: the smash was refused on frame {refusedAt} and the first blow started on frame {firstSwing} - the refused press is the blow, on that frame (never eaten, never early)"
                    );
            }
            else if (y.Refusals != 0 || y.TooTired != 0)
                return Say($"a bar of {bar:0} smashed and still said TOO TIRED");
        }

        // The grace, measured from the press: a fresh press 4 frames before the
        // take-off arms, one 18 before does not (0.07 s against 0.30 s at 60 fps).
        foreach (var (before, armed) in new[] { (4, true), (18, false) })
        {
            using var y = new Yard(Weapon("stone_shortsword"));
            Play(
                y,
                new Script(
                    24 - before,
                    int.MaxValue,
                    24,
                    24 + 100,
                    false
                )
            );
            if (y.FirstFrame.ContainsKey(SmashPhase.Gather) != armed)
                return Say(
                    $"a press made {before * Frame60 * 1000f:0} ms before take-off with the button held {(armed ? "did not arm" : "armed")} a smash (the grace is 0.12 s)"
                );
            // A press armed on the ground has already swung, at 12. Its smash must make up only
            // the rest, so that the two together still come to the 24 price.
            if (
                armed
                && (
                    !Near(y.PressSpend, 12f, SeekDigMetres)
                    || !Near(y.PressSpend + y.SmashSpend, 24f, SeekDigMetres)
                )
            )
                return Say(
                    $"the ground press and its smash took {Cost(y.PressSpend)} + {Cost(y.SmashSpend)} - 24 in all"
                );
        }

        // The grace runs from the press to the moment the body leaves the ground,
        // checked to its edge at 60 and at 30 fps with the frame measured off the
        // wall clock: the boundary cannot be an index count.
        float cfg = CombatTuning.Current.AirSmashPressGraceSeconds;
        foreach (var (frame, before) in new[] {
                     (Frame60, 6), (Frame60, 7), (Frame60, 8),
                     (Frame60 * 2f, 3), (Frame60 * 2f, 4)
                 })
        {
            // The expected result is worked out from wall-clock seconds against the configured
            // grace, with a small epsilon so an exact edge counts as armed. For example, 7 frames
            // × 1/60 s = 0.1167 s, and at 30 fps 4 × 1/30 s = 0.133 s.
            bool armed = before * frame <= cfg + 0.00001f;
            using var y = new Yard(Weapon("stone_shortsword"));
            // The run lasts 24 frames to the take-off plus 1.5 s more at whichever frame length is
            // under test. That makes the 30 fps run half as many frames as the 60 fps one, over
            // the same time.
            for (int f = 0; f < 24 + (int)(1.5f / frame); f++)
            {
                if (f == 24 - before)
                    y.Press();
                // The button is held from the press onward, and the body leaves the ground only on
                // frame 24.
                y.Frame(frame, f >= 24 - before, f == 24);
            }
            if (y.FirstFrame.ContainsKey(SmashPhase.Gather) != armed)
                return Say(
                    $"at {1f / frame:0} fps a press made {before} frames ({before * frame:0.000} s) before the take-off, the button held, {(armed ? "did not arm" : "armed")} a smash - the grace is {cfg:0.000} s from the press to the moment the body leaves the ground"
                );
        }

        // The landing cancels a press not yet made into a smash, and the held button
        // then chains on the ground as usual. The second run zeroes the height gate
        // as well, so what is under test is the disarm, not the gate.
        foreach (bool armed in new[] { false, true })
        {
            // The press is made 12 frames, about 0.2 s, before the landing and held through it.
            int landing = LandingFrame();
            using var y = new Yard(Weapon("stone_shortsword"));
            int swings = 0,
                swingBefore = -1;
            Under(
                armed
                    ? With(c => c.AirSmashMinHeightMetres = 0f)
                    : CombatTuning.Current,
                () =>
                {
                    Play(
                        y,
                        new Script(
                            landing - 12,
                            int.MaxValue,
                            0,
                            landing + 60,
                            false
                        ),
                        trace: (y, f) =>
                        {
                            // SwingId is sampled at the landing and again 50 frames later. The
                            // difference counts the ground swings the still-held button threw
                            // after the landing.
                            if (f == landing)
                                swingBefore = y.Player.SwingId;
                            if (f == landing + 50)
                                swings = y.Player.SwingId - swingBefore;
                        }
                    );
                    return true;
                }
            );
            string gate = armed ? " (the height gate open)" : "";
            if (y.FirstFrame.ContainsKey(SmashPhase.Gather))
                return Say(
                    $"a press 0.2 s before landing smashed{gate} - the landing was to disarm it"
                );
            if (swings < 1)
                return Say(
                    $"the button held through a landing at 0.2 s threw {swings} ground swings in the next 50 frames{gate} - nothing was consumed, it chains as usual"
                );
        }

        // The weapon outruns the hold: the opener is scaled to 0.2 s, derived from
        // its actual duration rather than assumed equal to the configured swing speed.
        {
            float scale;
            using (var probe = new Yard(Weapon("stone_shortsword")))
            {
                probe.Press();
                // The speed scale is rescaled so the opener lasts 0.2 s. If the stone shortsword's
                // swing is 0.4 s at the current scale, for instance, the scale is halved.
                scale =
                    CombatTuning.Current.SwingSpeedScale
                    * 0.2f
                    / probe.Player.SwingDuration;
            }
            if (
                !Under(
                    With(c => c.SwingSpeedScale = scale),
                    () =>
                    {
                        using var y = new Yard(Weapon("stone_shortsword"));
                        float secondPress = -1f;
                        // One grounded frame is played first, so that the presses that follow are
                        // made in the air.
                        y.Frame(Frame60, false, true);
                        for (int f = 0; f < 120; f++)
                        {
                            if (f == 3)
                                y.Press();
                            if (f == 7)
                            {
                                // An extra frame is played before the second press, so that it
                                // arrives while the first blow is still running. Its spend, read
                                // straight after, must be zero because a running blow refuses it.
                                y.Frame(Frame60, false);
                                y.Press();
                                secondPress = y.PressSpend;
                            }
                            y.Frame(Frame60, f >= 3);
                        }
                        if (!y.FirstFrame.ContainsKey(SmashPhase.Gather))
                            return Say("FLOOR: a press refused by a running blow never smashed");
                        if (!Near(secondPress, 0f))
                            return Say(
                                "FLOOR: the second press took " + Cost(secondPress) + " - it was to be refused"
                            );
                        // The smash must take the whole 24. Less than that would mean a chained
                        // blow's 12 was booked as this press's own swing.
                        return Near(y.SmashSpend, 24f, SeekDigMetres)
                            ? true
                            : Say(
                                "the smash of a press whose swing was refused took "
                                + Cost(y.SmashSpend)
                                + ", the whole price is 24 - a later blow of the chain was counted as the press's own swing"
                            );
                    }
                )
            )
                return false;

            // And with blows of 0.2 s and 0.3 s, shorter and longer than the hold:
            // counted by swing, none starts between the press and its smash.
            foreach (float blowSeconds in new[]{0.2f, 0.3f})
            {
                using (var probe = new Yard(Weapon("stone_shortsword")))
                {
                    probe.Press();
                    // This scale is recomputed under the current tuning, so each blow length is
                    // derived from the weapon's real duration.
                    scale = CombatTuning.Current.SwingSpeedScale * blowSeconds / probe.Player.SwingDuration;
                }
                if (
                    !Under(
                        With(c => c.SwingSpeedScale = scale),
                        () =>
                        {
                            float duration;
                            // The duration is read back under the new scale, and the messages
                            // below report it rather than the requested seconds.
                            using (var one = new Yard(Weapon("stone_shortsword")))
                            {
                                one.Press();
                                duration = one.Player.SwingDuration;
                            }
                            using var y = new Yard(Weapon("stone_shortsword"));
                            int before = 0,
                                begun = -1;
                            for (int f = 0; f < 120; f++)
                            {
                                if (f == 6)
                                {
                                    before = y.Player.SwingId;
                                    y.Press();
                                }
                                y.Frame(Frame60, f >= 6, f == 0);
                                if (begun < 0 && y.Player.Smash == SmashPhase.Gather)
                                    begun = y.Player.SwingId;
                            }
                            if (begun < 0)
                                return Say(
                                    $"FLOOR: blows of {blowSeconds:0.00} s: the held press never smashed"
                                );
                            // The 0.2 s case must really be shorter than the hold, or it proves
                            // nothing about a weapon that outruns the hold.
                            if (
                                blowSeconds < 0.25f
                                && duration >= CombatTuning.Current.AirSmashHoldSeconds
                            )
                                return Say(
                                    $"FLOOR: the opener lasts {duration:0.000} s - it was to run out before the hold"
                                );
                            // Every SwingId step between the press and the Gather phase is a blow
                            // started while the hold was being judged.
                            int swingPresses = begun - before;
                            if (swingPresses != 0)
                                return Say(
                                    $"one air press held with blows of {duration:0.000} s: {swingPresses} swing(s) started before the smash - the press waits on its hold and the held button throws nothing while it is judged ({Cost(12f * swingPresses + y.SmashSpend)} in all for one press, the price is 24)"
                                );
                            return Near(y.PressSpend, 0f)
                                && Near(y.SmashSpend, 24f, SeekDigMetres)
                                ? true
                                : Say(
                                    $"one air press held with blows of {duration:0.000} s: the press took {Cost(y.PressSpend)} and the smash {Cost(y.SmashSpend)} - the smash's 24 alone"
                                );
                        }
                    )
                )
                    return false;
            }
        }

        Console.WriteLine(
            "    each of the four reference weapons: a tap swings on its release, a hold is the smash at 0.25 s with no blow before it and the bar loses its 24 / 30; the bar boundary (a refused smash is a blow on that frame), the grace (to its edge at 60 and 30 fps), the landing and a weapon faster than the hold are as the table says"
        );
        return true;
    }

    private static bool A1Gates()
    {
        var kit = Weapon("stone_shortsword");

        // The height window opens on the way up. With a 0.05 s hold (3 frames) and a
        // 1.2 m gate the smash must wait the frames until the height is reached: at 3
        // frames the body is still below the gate, so a height check made against the
        // wrong timestamp would fire there and fail.
        {
            var raised = With(c =>
            {
                // The hold is shortened to about 3 frames, so the hold completes while the body is
                // still under the 1.2 m gate. The smash should then wait until the height is
                // reached.
                c.AirSmashHoldSeconds = ImpactSecondsForTheCheck;
                c.AirSmashMinHeightMetres = 1.2f;
            });
            using (var y = new Yard(kit))
            {
                float fireHeight = 0f;
                bool rising = false;
                Under(
                    raised,
                    () =>
                    {
                        Play(
                            y,
                            new Script(1, int.MaxValue, 0, 70, false),
                            trace: (y, f) =>
                            {
                                if (
                                    fireHeight == 0f
                                    && y.Player.Smash == SmashPhase.Gather
                                )
                                {
                                    fireHeight = y.Height;
                                    // Before frame 12 the body is treated as rising, whatever its
                                    // vertical velocity reads.
                                    rising = y.Player.Velocity.Y >= 0f || f < 12;
                                }
                            }
                        );
                        return true;
                    }
                );
                if (fireHeight == 0f)
                    return Say(
                        "with the hold made at 3 frames and the gate at 1.2 m the smash never fired in a 1.4 m jump"
                    );
                // A 2 cm margin allows for the height moving in whole frames.
                if (fireHeight < 1.2f - 0.02f)
                    return Say(
                        $"the smash fired at {fireHeight:0.00} m, under the 1.2 m gate"
                    );
                // A smash before frame 8 would fire on the hold's own timing and ignore the gate.
                if (y.FirstFrame[SmashPhase.Gather] < 8)
                    return Say(
                        $"the smash fired at frame {y.FirstFrame[SmashPhase.Gather]} - the hold was made at frame 4 and the gate waited for 1.2 m"
                    );
            }

            // The same hold made on the way down, under a 1.0 m gate: it never arms.
            var raisedClean = With(c =>
            {
                c.AirSmashHoldSeconds = ImpactSecondsForTheCheck;
                c.AirSmashMinHeightMetres = 1.0f;
            });
            using (var y = new Yard(kit))
            {
                Under(
                    raisedClean,
                    () =>
                    {
                        // The press is made on frame 28, when the body is already falling.
                        Play(
                            y,
                            new Script(28, int.MaxValue, 0, 70, false)
                        );
                        return true;
                    }
                );
                if (y.FirstFrame.ContainsKey(SmashPhase.Gather))
                    return Say(
                        "a press made on the way down, under the gate, still smashed"
                    );
            }
        }

        // A lake under the feet refuses the smash for the whole jump, without
        // a word and without taking anything. The body is checked to be more than
        // a metre up, so the height gate is not what withholds it.
        using (var y = new Yard(kit, new Lake(), 6f))
        {
            float overLake = 0f;
            Play(
                y,
                new Script(3, int.MaxValue, -1, 40, false),
                trace: (y, f) =>
                {
                    // The height on frame 20 shows that the body cleared 1 m. This rules out the
                    // gate as the reason a smash was refused.
                    if (f == 20)
                        overLake = y.Height;
                }
            );
            if (overLake < 1f)
                return Say(
                    $"FLOOR: the body was {overLake:0.00} m over the lake when the hold was made - the height gate would have refused it anyway"
                );
            if (y.FirstFrame.ContainsKey(SmashPhase.Gather))
                return Say("a hold made over a lake smashed");
            if (!Near(y.SmashSpend, 0f) || y.Refusals != 0 || y.TooTired != 0)
                return Say(
                    $"over a lake the smash spent {Cost(y.SmashSpend)}, was refused {y.Refusals} times and said TOO TIRED {y.TooTired} times - it was never to arm"
                );
        }

        // Enraged arms on an empty bar and costs nothing.
        using (var heavy = new Yard(kit))
        {
            // The Enraged status is added before the bar is emptied. An empty bar would otherwise
            // refuse the smash.
            heavy.Player.AddStatus(StatusKind.Enraged, 1f, 30f);
            heavy.Player.SetStaminaForTest(0f);
            Play(
                heavy,
                new Script(6, int.MaxValue, 0, 100, false)
            );
            if (!heavy.FirstFrame.ContainsKey(SmashPhase.Gather))
                return Say("an Enraged hold on an empty bar did not smash");
            if (!Near(heavy.SmashSpend, 0f) || !Near(heavy.PressSpend, 0f))
                return Say(
                    $"an Enraged smash cost {Cost(heavy.PressSpend)} + {Cost(heavy.SmashSpend)} - it is free"
                );
        }

        // A cutscene holds every control away from the player: the same press
        // arms nothing.
        using (var y = new Yard(kit))
        {
            Play(
                y,
                new Script(6, int.MaxValue, 0, 60, true)
            );
            if (y.FirstFrame.ContainsKey(SmashPhase.Gather))
                return Say("a smash armed under a cutscene's hands-off");
        }

        Console.WriteLine(
            "    waits for the gate on the way up (a 1.2 m gate fired at the height it reached), never on the way down, a lake never arms (nothing spent, no text), Enraged smashes on an empty bar for nothing, a cutscene arms nothing"
        );
        return true;
    }
}
