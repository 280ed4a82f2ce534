using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using Belnozo.Animation;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// The pose sheet's own go/no-go: <b>a sheet is a snapshot of the game's own rig at the
/// game's own pose</b>. The picture is judged on its numbers - a sword's tip where its hand
/// is, a combo's blows each drawn from the swing they are called after, a leap's roof as
/// high as the game's <c>Player.LeapToward</c> throws him - because those are the numbers
/// that go wrong in a sheet. Drives <see cref="PoseSheet.Make"/>; a sheet reads content and
/// writes none of it.
/// </summary>
public static partial class PoseSheetSelfTest
{
    public static int Run()
    {
        int failures = 0;
        failures += Check("the rig's matrices for forty-odd poses are the ones written down before they were pulled out of Draw",
            GoldenHolds);
        failures += Check("what the rig draws is exactly what its matrices say, in every one of those poses",
            DrawsWhatItSays);
        failures += Check("a combo renders: a row for every blow of the weapon's own chain (its swing set, at the configured length), the whole figure and the sword in every cell",
            ComboRenders);
        failures += Check("the weapon's grip lies in the right fist in every frame of every melee weapon's combo",
            GripStaysInTheFist);
        failures += Check("a sword goes round with the hand it is in: the blade's tip is where the arm and the grip put it",
            TipFollowsTheHand);
        failures += Check("--style names a blow (a SwingStyle, a set and a blow like Sword1H.2, or a blow's name); a blow row prints the fighting pose the rig drew from and the soles' heights",
            StyleNamesABlow);
        failures += Check("every state and a few clips render, each with its own frames",
            StatesAndClipsRender);
        failures += Check("the sheet prints each weapon frame's lowest solid point (P10R): the height of the model's lowest vertex through the matrix it is drawn with - at the bite in the smash's held recovery - and nothing for a bare hand",
            TheSheetPrintsTheLowestSolidPoint);
        failures += Check("the leap's drawn flight is the arc Player.LeapToward launches",
            LeapArcIsTheGames);
        failures += Check("the weapon glides between the fist and its place on the body: in the fist before, in place after, carried between",
            WeaponGlides);
        failures += Check("a sheet reads content and writes none of it, and leaves no copy behind",
            WritesNothing);
        failures += Check("the four views look from where the usage says: side from the right, front from ahead, top from above, three from front-left",
            ViewsLookFromWhereTheyShould);
        failures += Check("a sheet turns away what it cannot draw, in a sentence",
            RefusesNonsense);
        failures += Check("a PAIR draws: --weapon pair:<w>+<w> is the pair the bag's COMBINE makes - a row per blow of its dual set, both blades in every cell (the left grip in the left fist, its tip numbers and lowest point printed), every state renders with the left blade placed, and what is not two blades of one family is turned away in a sentence",
            PairsRender);
        failures += Check("--swim lays the body on the water and --under holds an additive clip under every row (review B): a pair's two arms are the blow's and the guard's through both, a lone weapon's free arm crawls or swings while its weapon arm stays, the clip still pitches the body; and both turn away what they cannot draw in a sentence",
            SwimAndUnder);
        Console.WriteLine(failures == 0 ? "All pose sheet checks passed." : $"{failures} pose sheet check(s) FAILED.");
        // The return value is the number of failed checks; zero means all passed.
        return failures;
    }

    private static int Check(string what, Func<bool> check)
    {
        bool ok;
        // A check that throws counts as one failure and prints the exception, so one broken check
        // never stops the rest from running.
        try { ok = check(); }
        catch (Exception e) { Console.WriteLine($"  FAIL  {what} - threw {e.GetType().Name}: {e.Message}"); return 1; }
        Console.WriteLine((ok ? "  pass  " : "  FAIL  ") + what);
        return ok ? 0 : 1;
    }

    private static bool Fail(string why)
    {
        Console.WriteLine("    " + why);
        return false;
    }

    private static SheetOptions Quick(string weapon = "Sword", int frames = 6,
        params string[] views) => new()
    {
        Weapon = weapon, Frames = frames, Views = views.Length > 0 ? views : ["side"], Px = 0.3f,
    };

    // ----- the combo: a set in, a strip of that set out ------------------------

    private static bool ComboRenders()
    {
        foreach (var (weapon, blows) in new[] { ("Sword", 3), ("Dagger", 4), ("Axe", 3), ("none", 4) })
        {
            // Two views for the silhouette check; six frames a blow, kept small so this
            // stays a test and not a render job.
            var sheet = PoseSheet.Make(new SheetOptions
            {
                Weapon = weapon, Combo = true, Frames = 6, Views = ["side", "three"], Px = 0.6f,
            });
            var chain = PoseSheet.ComboOf(weapon == "none" ? null : ItemDefinition.NewWeapon(Enum.Parse<Archetype>(weapon)));

            // The combo comes out of the weapon's own chain: its swing set, at the length
            // its tuning sets down - not eight invented cards.
            if (chain.Count != blows)
                return Fail($"{weapon}: the chain has {chain.Count} blows, expected {blows}");
            // The chain length comes from the set and the current combat tuning, so the expected
            // counts above hold only for the tuning the content ships with.
            if (chain.Count != SwingSets.ChainLength(chain[0].Set, CombatTuning.Current))
                return Fail($"{weapon}: the combo is not the set's chain length");

            // One row per blow, named as the game names it - a sword's three are its
            // plan's blows, where a one-number walk would have drawn "cross_cut(1)" 1..3.
            if (sheet.Rows.Count != chain.Count)
                return Fail($"{weapon}: {sheet.Rows.Count} rows for a chain of {chain.Count}");
            for (int s = 0; s < chain.Count; s++)
            {
                if (!sheet.Rows[s].Contains(chain[s].Name))
                    return Fail($"{weapon}: row {s + 1} is called \"{sheet.Rows[s]}\" and the game swings {chain[s].Name} there");
            }
            // Six frames a blow, matching the Frames = 6 asked for above.
            if (sheet.Frames.Count != chain.Count * 6)
                return Fail($"{weapon}: {sheet.Frames.Count} frames for {chain.Count} blows of 6");

            // The picture's size and its bytes agree.
            if (sheet.Width < 100 || sheet.Height < 100 || sheet.Rgb.Length != sheet.Width * sheet.Height * 3)
                return Fail("the picture is not a picture");

            // The frames walk the swing evenly - guard included.
            var first = sheet.Frames.Where(f => f.Row == sheet.Rows[0]).ToList();
            // With six frames the progress steps are 0, 0.2, 0.4, 0.6, 0.8, 1, so frame one must
            // sit at one fifth; the first must be exactly zero and the last within 1e-5 of one.
            if (first[0].Progress != 0f || MathF.Abs(first[^1].Progress - 1f) > 1e-5f
                || MathF.Abs(first[1].Progress - 1f / 5f) > 1e-5f)
                return Fail("the frames are not evenly spaced from 0 to 1");

            // A blow's frame carries the fighting pose it drew the body from.
            if (sheet.Frames.Any(f => f.Blow is null))
                return Fail($"{weapon}: a blow row's frame carries no fighting pose");

            // The body is in every cell, arms and all (their two hands read as one
            // whether the frame has the off hand off the haft or riding it); the weapon
            // is in every cell of every weapon that has one - a sword's blade as much as
            // a dagger's.
            var arm = Array.IndexOf(PoseSheet.PartNames, "armLeft");
            var inOneHand = new Dictionary<string, int>();
            foreach (var cell in sheet.Cells.GroupBy(c => (c.Row, c.Frame)))
            {
                for (int part = 0; part < PoseSheet.PartNames.Length; part++)
                {
                    if (weapon == "none" && PoseSheet.PartNames[part] == "weapon") continue;
                    // A weapon needs thirty visible pixels across the cell's views and any body
                    // part twenty; the weapon is skipped entirely for a bare hand.
                    if (cell.Sum(c => c.VisiblePixels[part]) < (PoseSheet.PartNames[part] == "weapon" ? 30 : 20))
                    {
                        // The one clean absence: the frame's off hand rides the haft (a
                        // thrust, a guard, a stab) and the weapon's own tables draw its
                        // arm somewhere the body's left arm is not.
                        if (part == arm && SwingSets.BothHands(chain[0].Set)) { inOneHand[cell.Key.Row] = inOneHand.GetValueOrDefault(cell.Key.Row) + 1; continue; }
                        return Fail($"{weapon}: {cell.Key.Row}, frame {cell.Key.Frame}: the {PoseSheet.PartNames[part]} is not on the picture");
                    }
                }
            }
            // More than two of a row's six frames with the left arm hidden fails: the off hand may
            // ride the haft for a moment, not for most of the blow.
            foreach (var (row, hidden) in inOneHand)
                if (hidden > 2) return Fail($"{weapon}: {row}: the left arm is hidden in {hidden} of 6 frames - a two-hander's left hand rides the haft, it is not gone");
        }
        return true;
    }

    private static bool StyleNamesABlow()
    {
        // Every blow by its set and its number, by the chain's own name, and by the
        // original token spelling - the chains are one code and two spellings of a token.
        foreach (var (token, name) in new[]
        {
            ("Sword1H.2", SwingContact.BlowName(SwingSet.Sword1H, 1)),
            ("Axe2H.3", SwingContact.BlowName(SwingSet.Axe2H, 2)),
            (SwingContact.BlowName(SwingSet.Sword2H, 0), SwingContact.BlowName(SwingSet.Sword2H, 0)),
            ("cross_cut", SwingContact.BlowName(SwingSet.Sword1H, 0)),
            ("SweepRight", SwingContact.BlowName(SwingSet.Sword1H, 1)),
            ("Stab", SwingContact.BlowName(SwingSet.Sword1H, SwingContact.BlowCount(SwingSet.Sword1H) - 1)),
        })
        {
            var sheet = PoseSheet.Make(new SheetOptions
            {
                Weapon = "none", Style = token, Frames = 5, Views = ["side"], Px = 0.3f,
            });

            // The bare hand takes the body's own combo, the blow's row carries it.
            if (sheet.Rows.Count != 1 || !sheet.Rows[0].Contains(name))
                return Fail($"--style {token}: drew \"{string.Join(" / ", sheet.Rows)}\", expected {name}");
            if (sheet.Frames.Count != 5)
                return Fail($"--style {token}: {sheet.Frames.Count} frames");
        }

        // What is not one is turned away, in a sentence.
        foreach (var junk in new[] { "Sword1H.0", "Sword1H.9", "Sword9H.1" })
        {
            try
            {
                PoseSheet.Make(new SheetOptions { Weapon = "none", Style = junk, Px = 0.3f });
                return Fail($"--style {junk} was drawn");
            }
            catch (ArgumentException e) when (e.Message.Contains("not a swing style")) { }
        }

        // A frame carries the fighting pose a body at that blow holds in combat - the
        // stance's lean and turn, the blow's shift and waist - so the frame's own pose
        // must be that fighting pose's, and its soles' heights finite numbers.
        var walked = PoseSheet.Make(new SheetOptions
        {
            Weapon = "none", Style = "Sword1H.1", Frames = 9, Views = ["side"], Px = 0.3f,
        });
        foreach (var f in walked.Frames)
        {
            if (f.Blow is not { } pose) return Fail($"frame {f.Index}: no fighting pose");
            if (!float.IsFinite(pose.A) || !float.IsFinite(f.LeftSoleCentimetres) || !float.IsFinite(f.RightSoleCentimetres))
                return Fail($"frame {f.Index}: a number is not finite");
            float shift = WorldScale.ToVoxels(pose.ShiftMetres);
            if (MathF.Abs(f.Pose.Shift - shift) > 1e-5f) return Fail($"frame {f.Index}: the pose's shift is not the fighting pose's");
            if (MathF.Abs(f.Pose.WaistTwist - pose.Twist) > 1e-6f || MathF.Abs(f.Pose.WaistBend - pose.Bend) > 1e-6f
                || MathF.Abs(f.Pose.Turn - pose.Turn) > 1e-6f) return Fail($"frame {f.Index}: the pose's waist or turn is not the fighting pose's");
        }

        // Idle is the standing rig: its soles on the base, its own frames no fighting pose.
        var idle = PoseSheet.Make(new SheetOptions { Weapon = "none", State = "idle", Views = ["side"], Px = 0.3f }).Frames[0];
        if (idle.Blow is not null) return Fail("an idle frame carries a fighting pose");
        if (MathF.Abs(idle.LeftSoleCentimetres) > 1f || MathF.Abs(idle.RightSoleCentimetres) > 1f)
            return Fail($"at idle the soles are {idle.LeftSoleCentimetres:0.0} / {idle.RightSoleCentimetres:0.0} cm off the floor, not on it");
        return true;
    }

    private static bool GripStaysInTheFist()
    {
        int checks = 0;
        foreach (var archetype in Enum.GetValues<Archetype>())
        {
            if (Archetypes.IsRanged(archetype) || archetype == Archetype.Shield) continue;
            var combo = PoseSheet.Make(new SheetOptions
            {
                Weapon = archetype.ToString(), Combo = true, Frames = 9, Views = ["side"], Px = 0.25f,
            });
            foreach (var f in combo.Frames)
            {
                checks++;
                if (!f.HasWeapon || float.IsNaN(f.GripGapCentimetres))
                    return Fail($"{archetype}, {f.Row}, frame {f.Index}: no grip to measure");
                // Six centimetres is the most the grip may drift from the right hand in any frame.
                if (f.GripGapCentimetres > 6f)
                    return Fail($"{archetype}, {f.Row}, frame {f.Index}: the grip is {f.GripGapCentimetres:0.0} cm from the right hand");
            }
        }
        // Fifteen frames' worth of nine is the floor; fewer means too few melee archetypes were
        // measured for the check to mean anything.
        return checks >= 9 * 15;
    }

    private static bool TipFollowsTheHand()
    {
        // The carried one-hander: the tip must be half the blade past the grip
        // (CharacterRig.GripOffset, the same term the in-game hilt uses), along the
        // line of the hand.
        var sheet = PoseSheet.Make(Quick("Sword", frames: 9));
        var sword = ItemDefinition.NewWeapon(Archetype.Sword);
        var stock = HeadlessModels.Stock(Archetype.Sword).Frame;
        float itemScale = stock.Scale * RangedHold.ItemScaleFor(sword);
        float gripFraction = CharacterRig.GripOffset(CharacterRig.RestStyleFor(sword), stock, RangedHold.ItemScaleFor(sword)) / itemScale;
        // The tip's expected distance is the blade from grip to its filled top, in item scale,
        // halved; for example a filled top of 1.0, a grip fraction of 0.2 and an item scale of 1.0
        // give 0.4 m.
        float expected = (stock.FilledHigh.Y - gripFraction) * itemScale * 0.5f;

        foreach (var f in sheet.Frames)
        {
            float off = Vector3.Distance(f.HandMetres, f.TipMetres);
            // Six centimetres of slack between the measured and the expected reach.
            if (MathF.Abs(off - expected) > 0.06f)
                return Fail($"{f.Row}, frame {f.Index}: the tip is {off:0.000} m from the hand and the sword is {expected:0.000} m from its grip");
        }

        // A reach must be a reach - a tip that stayed behind its own hand would have
        // passed a delta check with the live matrix forgotten somewhere along the way.
        return expected > 0.3f;
    }

    // ----- the lowest point (P10R): the height the game's strike would bite at ----

    /// <summary>
    /// A declared number rides the frame beside the tip and the hand it came from: for a
    /// frame with a weapon in it the least height any of its quads reaches through that
    /// same matrix, and NaN for a bare hand, which has no weapon to lower. And the number
    /// is not invented: a smash's held RECOVERY has the blade hanging at the bite, so that
    /// row's lowest reading is the bite, to a hair.
    /// </summary>
    private static bool TheSheetPrintsTheLowestSolidPoint()
    {
        var sheet = PoseSheet.Make(new SheetOptions
        {
            Weapon = "iron_arming_sword", State = "smash",
            Frames = 8, Views = ["side"], Px = 0.3f,
        });
        if (sheet.Frames.Where(f => f.HasWeapon).Any(f => float.IsNaN(f.LowestSolidMetres)))
            return Fail("a frame with a weapon in it has no lowest solid point");

        // The header names its columns, so a floor of feet always prints as ground and a
        // strike height prints as the blade's lowest point - not a second hand.
        if (!sheet.Header.Any(line => line.TrimEnd().EndsWith("| lowest", StringComparison.Ordinal)))
            return Fail("the numbers' header has no lowest column");

        // The held RECOVERY of the smash: the weapon's lowest point is the bite, to a
        // quad's rounding.
        float bite = -MathF.Abs(CombatTuning.Current.SmashBiteMetres);
        var recovery = sheet.Frames.Where(f => f.Row.StartsWith("RECOVER", StringComparison.OrdinalIgnoreCase)).OrderBy(f => f.Index).First();
        // Twelve millimetres is a quad's rounding at this scale; the first recovery frame is the
        // one compared.
        if (MathF.Abs(recovery.LowestSolidMetres - bite) > 0.012f)
            return Fail($"the held recovery's lowest solid point is {recovery.LowestSolidMetres:0.000} m, the bite is {bite:0.000} m");

        // And a bare hand has nothing to lower past the floor - NaN, a dash in the column.
        var bare = PoseSheet.Make(new SheetOptions
        {
            Weapon = "none", State = "walk", Frames = 4, Views = ["side"], Px = 0.3f,
        });
        if (bare.Frames.Any(f => !float.IsNaN(f.LowestSolidMetres)))
            return Fail("a bare hand has a lowest solid point");
        // A smash at eight frames a row must give more than twenty frames, or the recovery row
        // above may not have been drawn.
        return sheet.Frames.Count > 20;
    }

    // ----- states and clips: each row of content says what the game does -------

    private static bool StatesAndClipsRender()
    {
        foreach (var (weapon, state, frames) in new[]
        {
            ("Sword", "idle", 1), ("Sword", "walk", 7), ("Sword", "sprint", 7),
            ("Sword", "guard", 10), ("Sword", "sheathed", 3),
            // A two-hander stowed on the back.
            ("Greatsword", "sheathed", 3),
            // A two-hander through its whole sheathe.
            ("Greatsword", "sheathe", 7),
            ("Axe", "draw", 7), ("Musket", "aim", 2), ("Bow", "aim", 2),
            ("none", "walk", 7),
        })
        {
            var sheet = PoseSheet.Make(new SheetOptions
            {
                Weapon = weapon, State = state, Frames = 7, Views = ["side", "front", "top", "three"], Px = 0.3f,
            });
            if (sheet.Frames.Count != frames)
                return Fail($"--state {state} on a {weapon}: {sheet.Frames.Count} frames, expected {frames}");

            // Every cell is the game's body, not an empty outline: its own parts cover
            // enough pixels in every one of them.
            if (sheet.Cells.Any(c => c.VisiblePixels[0] < 20))
                return Fail($"--state {state} on a {weapon}: a cell with no body in it");
        }
        foreach (var clip in new[] { "leap", "jump", "dodge-front", "whirlwind" })
        {
            var sheet = PoseSheet.Make(new SheetOptions
            {
                Clip = clip, Frames = 5, Views = ["side"], Px = 0.3f,
            });
            if (sheet.Frames.Count != 5)
                return Fail($"--clip {clip}: {sheet.Frames.Count} frames, expected 5");
        }

        // A bare hand's combo is the one-hander's chain, with no weapon in it.
        var a = PoseSheet.Make(new SheetOptions
        {
            Weapon = "none", Combo = true, Frames = 4, Views = ["side"], Px = 0.3f,
        });
        return a.Frames.Count == SwingSets.ChainLength(SwingSet.Sword1H, CombatTuning.Current) * 4
               && a.Frames.All(f => !f.HasWeapon); // the bare hand was asked for, so no weapon
    }

    // ----- the leap: what the content says, to Player.LeapToward's number ------

    private static bool LeapArcIsTheGames()
    {
        // The clip library may already hold the leap from an earlier check; loading it again is
        // only done when it is absent.
        if (AnimationLibrary.TryGet("leap") is null)
            AnimationLibrary.Load(Path.Combine(Paths.ContentRoot, "animations"), null);
        var leap = AnimationLibrary.TryGet("leap");
        if (leap is null) return Fail("no leap clip");

        // What the roof would be with the game's own numbers on the table: the launch
        // the game gives the leap, under the game's gravity.
        float airborne = SpecialMoves.AirTime(leap);
        var player = new Player();
        // Six metres ahead along X, flat; only the launch's vertical speed is read back, through
        // player.Velocity.Y.
        player.LeapToward(player.Position + new Vector3(WorldScale.ToVoxels(6f), 0f, 0f), airborne);
        float gravity = WorldScale.ToVoxels(30f);
        // The roof is v²/2g, halved once more; the sheet's highest frame must not pass it and must
        // reach at least 93% of it, so a change to the leap's launch or to the thirty metres a
        // second squared here moves both ends of the check.
        float roof = player.Velocity.Y * player.Velocity.Y / (2f * gravity) / 2f;

        var sheet = PoseSheet.Make(new SheetOptions { Clip = "leap", Frames = 24, Views = ["side"], Px = 0.25f });
        float highest = sheet.Frames.Max(f => f.HeightMetres);
        if (highest > roof + 1e-3f || highest < roof * 0.93f)
            return Fail($"the game's leap reaches {roof:0.000} m and the sheet's highest frame {highest:0.000} m");

        // And the arc starts on the ground and ends on it.
        return sheet.Frames[0].HeightMetres == 0f && sheet.Frames[^1].HeightMetres == 0f;
    }

    // ----- the weapon's glide between the fist and on the body -----------------

    /// <summary>
    /// <b>The weapon GLIDES</b> - <c>CharacterRig.Matrices</c> carries it between the
    /// fist and its place on the body, with <c>HeldItemTransform</c>'s matrix in the hand
    /// at the start and <c>SheathedItemTransform</c>'s at the end. An ordinary pose
    /// through the same signature keeps the weapon in the fist, and a glide's first frame
    /// (progress zero) and its last (one) each reproduce the hand's and the body's own.
    /// </summary>
    private static bool WeaponGlides()
    {
        var rig = RigGolden.NewRig();
        var greatsword = RigGolden.StockWeapon(Archetype.Greatsword);
        var equipment = new Equipment(); equipment.Equip(greatsword);
        var frame = HeadlessModels.Weapon(greatsword).Frame;
        float scale = RangedHold.ItemScaleFor(greatsword);
        var state = new CharacterState(Vector3.Zero, 0.3f, 0f, 0f, 0f, false, 0f, SwingStyle.Stab, 0f, false,
                                       Archetype.Greatsword, 0f, 0f, 0f, false, 0f, 0f, RidePose.None, 0f, 0f,
                                       default(AnimationOverlay), 0f, 0f, SheathSlot.Back, false, 0.8f, 1f, false, 0f,
                                       Repose.Standing, 0f, default(SwingCue), false, default(SwimPose), false, 1f, false);
        // The top, turn and armour depth are read once and passed to both the glide and the
        // sheathed matrix, so the two ends are compared on the same terms.
        bool top = Sheaths.TopRaised(greatsword.Archetype, SheathSlot.Back);
        bool turned = Sheaths.Turned(greatsword.Archetype, SheathSlot.Back);
        float behind = SheathHold.ArmourBehind(equipment, Player.Height);

        Matrix4x4 With(float? glide) => rig.Matrices(state, equipment, true,
            new CharacterRig.WeaponInHand(frame, scale, CharacterRig.HeldStyle.Standard,
                TopRaised: top, ArmourBehind: behind, Turned: turned, Glide: glide)).Weapon!.Value;
        // Where the two poses keep the same pivot-top point apart.
        float Apart(Matrix4x4 a, Matrix4x4 b)
        {
            // The point measured is the pivot raised to the filled top, so a glide that only
            // rotated about the pivot still shows up as distance.
            var p = new Vector3(frame.LocalPivot.X, frame.FilledHigh.Y, frame.LocalPivot.Z);
            return Vector3.Distance(Vector3.Transform(p, a), Vector3.Transform(p, b));
        }

        var held = rig.HeldItemTransform(frame, state, true, scale, CharacterRig.HeldStyle.Standard);
        var sheathed = rig.SheathedItemTransform(frame, state, scale, SheathSlot.Back, top, behind, turned);

        // An ordinary pose's weapon is the hand's, untouched.
        if (Apart(With(null), held) > 1e-4f) return Fail("with no glide the weapon is not simply in the fist");
        // The glide's two ends are the hand's and the body's own matrices.
        if (Apart(With(0f), held) > 1e-4f) return Fail("at the start of the glide the weapon is not in the fist");
        if (Apart(With(1f), sheathed) > 1e-4f) return Fail("at the end of the glide the weapon is not in its place on the body");
        float middle = Apart(With(0.5f), held);
        float span = Apart(held, sheathed);
        // The span must be over half a unit and the half-way glide between a fifth and four fifths
        // of it, so a glide that jumped to one end passes neither.
        return span > 0.5f && middle > span * 0.2f && middle < span * 0.8f
            || Fail($"half way through the glide the tip is {middle:0.00} of the {span:0.00} between the fist and its place");
    }

    // ----- the file rule: read content, write none of it, leave no copy --------

    private static bool WritesNothing()
    {
        // Every content file the sheet could have drawn from, by size and stamp.
        string content = Paths.ContentRoot;
        var files = new List<string> { Path.Combine(content, "combat.json") };
        files.AddRange(Directory.EnumerateFiles(Path.Combine(content, "items"), "*.json"));
        // Size and last write time are taken per file; a write that kept both would not show here.
        var before = files.Select(p => (p, File.GetLastWriteTimeUtc(p), new FileInfo(p).Length)).ToList();
        // Temporary copies are counted by their folder prefix before and after, so folders left by
        // earlier runs do not fail this check.
        int tempBefore = Directory.EnumerateDirectories(Path.GetTempPath(), "bw_posesheet_*").Count();

        // A weapon no content file names at all, and a two-hander seen from above.
        PoseSheet.Make(Quick("forged_sword", frames: 3));
        PoseSheet.Make(Quick("Greatsword", 3, "top"));

        foreach (var (path, time, length) in before)
            if (File.GetLastWriteTimeUtc(path) != time || new FileInfo(path).Length != length)
                return Fail($"{path} was written to");
        int tempAfter = Directory.EnumerateDirectories(Path.GetTempPath(), "bw_posesheet_*").Count();
        return tempAfter == tempBefore ? true : Fail($"{tempAfter - tempBefore} temporary copy(ies) of content left in the temp folder");
    }

    // ----- the views: the way the bag's preview and the account's model read ----

    /// <summary>
    /// The four views: the <b>side</b> from the right, the <b>front</b> from ahead, the
    /// <b>top</b> straight down, and <b>three</b> a little above the front's left
    /// shoulder.
    /// </summary>
    private static bool ViewsLookFromWhereTheyShould()
    {
        var side = PoseSheet.ViewFor("side");
        var front = PoseSheet.ViewFor("front");
        var top = PoseSheet.ViewFor("top");
        var three = PoseSheet.ViewFor("three");

        // Side: forward is the page's right, up the page's up, and the character's right
        // is the near side.
        if (side.U(Vector3.UnitX) <= 0.9f || side.V(Vector3.UnitY) <= 0.9f)
            return Fail("side: forward should be the page's right, up the page's up");
        // A negative depth is the near side throughout these checks.
        if (side.Depth(Vector3.UnitZ) >= 0f) return Fail("side: the character's right should be the near side");

        // Front: their right is on the page's left, their front the near side.
        if (front.U(Vector3.UnitZ) >= -0.9f || front.V(Vector3.UnitY) <= 0.9f)
            return Fail("front: their right should be on the page's left");
        if (front.Depth(Vector3.UnitX) >= 0f) return Fail("front: the character's front should be the near side");

        // Top: forward is up the page, their right the page's right, the head on the
        // near side.
        if (top.V(Vector3.UnitX) <= 0.9f || top.U(Vector3.UnitZ) <= 0.9f)
            return Fail("top: forward should be up the page, their right the page's right");
        if (top.Depth(Vector3.UnitY) >= 0f) return Fail("top: the head should be the near side");

        // Three: a little above, and on the front's left - not head-on, not from the left.
        bool a = three.Depth(Vector3.UnitX) < 0f, b = three.Depth(-Vector3.UnitZ) < 0f, c = three.Depth(Vector3.UnitY) < 0f;
        return a && b && c ? true : Fail("three: should look from the front, the left and a little above");
    }

    // ----- the water and the motion: what the sheet has to name (review B) -------

    /// <summary>
    /// Review B: "the sheet must have --swim and --under. A sheet that cannot show the
    /// game's clips over the game's poses is systematically unable to see its own
    /// previewed vocabulary being broken."
    /// <para>
    /// The clips ride under the row's own clock, so a clip holds while the business
    /// plays; a lone weapon's free hand keeps its own business - a crawl in the water and
    /// a swing under a clip - while its weapon arm stays the blow's; a pair's two arms are
    /// the poses it wants, dry or soaked; and the body's pitch moves with the clip.
    /// </para>
    /// </summary>
    private static bool SwimAndUnder()
    {
        // The frames compared: the whole sheet, or for a guard only the guard's own row.
        static List<FrameReport> Business(SheetResult sheet, bool guard)
            => (guard ? sheet.Frames.Where(f => f.Row == "STATE GUARD") : sheet.Frames).ToList();

        // What cannot be drawn is turned away in a sentence.
        foreach (var (junk, words) in new (SheetOptions, string)[]
        {
            (new SheetOptions { Weapon = "Sword", Swim = 2f }, "--swim must be 0 to 1"),
            (new SheetOptions { Weapon = "Sword", Swim = -0.5f }, "--swim must be 0 to 1"),
            (new SheetOptions { Weapon = "Sword", Under = "no_such_clip" }, "no such clip"),
            (new SheetOptions { Weapon = "Sword", Under = "jump@2" }, "a number from 0 to 1"),
            (new SheetOptions { Weapon = "Sword", Under = "dodge-back" }, "REPLACES"),
            (new SheetOptions { Weapon = "Sword", Under = "jump", Clip = "jump" }, "pick one"),
        })
        {
            // Each bad option is tried with a small pixel size so a refusal, not a render, is what
            // costs time; a refusal with other words fails as well.
            try { PoseSheet.Make(junk with { Px = 0.3f }); return Fail($"{junk} was drawn"); }
            catch (ArgumentException e) when (e.Message.Contains(words)) { }
            catch (ArgumentException e) { return Fail($"{junk}: refused with \"{e.Message}\", expected it to say \"{words}\""); }
        }
        var taken = PoseSheet.Parse(["--swim", "0.5", "--under", "land@0.3"]);
        if (taken is null || taken.Swim != 0.5f || taken.Under != "land@0.3")
            return Fail("--swim and --under are not read from the command line");

        int frames = 0;
        float crawl = 0f, swing = 0f;          // the lone weapon's free hand, soaked and under a clip
        float pitch = 0f;

        // A pair's arms: the blow's and the guard's, dry against swimming, under the
        // jump, under the landing and both.
        foreach (var (water, swim, clip) in new (string, float, string)[]
        {
            ("swimming", 1f, null),
            ("under the jump", 0f, "jump@0.35"),
            ("under the landing", 0f, "land@0.3"),
            ("swimming under the jump", 1f, "jump@0.35"),
        })
        foreach (var (weapon, style, state) in new (string, string, string)[]
        {
            ("pair:micro-sword+micro-sword", "DualDaggers.1", null),
            ("pair:micro-sword+micro-sword", "DualDaggers.2", null),
            ("pair:micro-sword+micro-sword", "DualDaggers.4", null),
            ("pair:micro-axe+micro-axe", "DualAxes.1", null),
            ("pair:micro-axe+micro-axe", "DualAxes.4", null),
            ("pair:micro-sword+micro-sword", null, "guard"),
            ("pair:micro-axe+micro-axe", null, "guard"),
        })
        {
            var dry = Business(SheetOf(weapon, style, state), guard: state == "guard");
            var wet = Business(SheetOf(weapon, style, state, swim, clip), guard: state == "guard");
            // The dry and wet sheets must have the same number of frames, and at least one, for
            // frame-by-frame comparison to mean anything.
            if (dry.Count != wet.Count || dry.Count == 0)
                return Fail($"{water}, {weapon} {style ?? state}: {wet.Count} frames against the dry sheet's {dry.Count}");
            for (int i = 0; i < dry.Count; i++)
            {
                var d = dry[i].Pose;
                var w = wet[i].Pose;
                string where = $"{water}, {weapon} {style ?? state}, frame {i}";
                // The arm the POSE places stays the body's: the water never reaches it.
                if (MathF.Abs(d.ArmLeft - w.ArmLeft) > 1e-5f || MathF.Abs(d.ArmYawLeft - w.ArmYawLeft) > 1e-5f)
                    return Fail($"{where}: the pair's LEFT arm is {w.ArmLeft:0.000} / {w.ArmYawLeft:0.000}, the dry sheet's {d.ArmLeft:0.000} / {d.ArmYawLeft:0.000}");
                if (MathF.Abs(d.ArmRight - w.ArmRight) > 1e-5f || MathF.Abs(d.ArmYaw - w.ArmYaw) > 1e-5f)
                    return Fail($"{where}: the pair's right arm is {w.ArmRight:0.000} / {w.ArmYaw:0.000}, the dry sheet's {d.ArmRight:0.000} / {d.ArmYaw:0.000}");
                // Pitch is only gathered under a clip; swimming alone is not required to pitch the
                // body.
                if (clip is not null) pitch = MathF.Max(pitch, MathF.Abs(d.BodyPitch - w.BodyPitch));
                frames++;
            }
        }

        // A lone sword's free hand: the crawl in the water, the clip's own swing under
        // a clip - its weapon arm is the row's throughout.
        var plain = SheetOf("Sword", "Sword1H.1", null);
        foreach (var (water, swim, clip) in new (string, float, string)[]
        {
            ("swimming", 1f, null),
            ("under the jump", 0f, "jump@0.35"),
            ("under the landing", 0f, "land@0.3"),
        })
        {
            var wet = SheetOf("Sword", "Sword1H.1", null, swim, clip);
            for (int i = 0; i < plain.Frames.Count; i++)
            {
                var d = plain.Frames[i].Pose;
                var w = wet.Frames[i].Pose;
                if (MathF.Abs(d.ArmRight - w.ArmRight) > 1e-5f || MathF.Abs(d.ArmYaw - w.ArmYaw) > 1e-5f)
                    return Fail($"{water}, a lone sword, frame {i}: the weapon arm is {w.ArmRight:0.000} / {w.ArmYaw:0.000}, the blow's {d.ArmRight:0.000} / {d.ArmYaw:0.000}");
                // The free arm's largest change is split by case: with no clip it is the crawl,
                // otherwise the clip's swing.
                if (clip is null) crawl = MathF.Max(crawl, MathF.Abs(d.ArmLeft - w.ArmLeft));
                else swing = MathF.Max(swing, MathF.Abs(d.ArmLeft - w.ArmLeft));
            }
        }
        // A pose that never moves proves nothing.
        if (crawl < 0.1f) return Fail($"a lone sword's free arm barely moves in the water ({crawl:0.000} rad): the stroke took nothing - the sheet shows no swimmer");
        if (swing < 0.1f) return Fail($"a lone sword's free arm barely moves under the clips ({swing:0.000} rad): the clip is not under the row");
        if (pitch < 0.05f) return Fail($"the clips do not pitch a pair's body ({pitch:0.000} rad): the clip is not under the row");

        Console.WriteLine($"    {frames} frames of a pair's blows and guards, dry against swimming, under the jump, under the landing and both: both arms the dry sheet's; a lone sword's free arm crawls {crawl:0.00} rad and swings {swing:0.00} under the clips while its weapon arm stays; the clips pitch the body by {pitch:0.00}");
        // 144 is eight row sets of six frames - five blows and two guard rows... no: seven
        // weapon-and-style rows times four water cases, each row six frames from SheetOf, minus
        // the guard rows being filtered to their own row; a change to SheetOf's frame count or to
        // either table moves this number.
        return frames == 144;
    }

    internal static SheetResult SheetOf(string weapon, string? style, string? state, float swim = 0f, string? under = null) => PoseSheet.Make(new SheetOptions
    {
        Weapon = weapon, Style = style, State = state, Swim = swim, Under = under,
        Frames = 6, Views = ["side"], Px = 0.3f,
    });

    // ----- bad input: turned away, not guessed at ------------------------------

    private static bool RefusesNonsense()
    {
        foreach (var (junk, words) in new (SheetOptions, string)[]
        {
            (new SheetOptions { Weapon = "no_such_sword_at_all" }, "not an archetype"),
            (new SheetOptions { Style = "Flourish" }, "not a swing style"),
            (new SheetOptions { Weapon = "Bow", Combo = true }, "does not swing"),
            (new SheetOptions { Combo = true, State = "idle" }, "alternatives"),
            (new SheetOptions { Clip = "no_such_clip" }, "no such clip"),
            (new SheetOptions { State = "dance" }, "expected idle"),
            (new SheetOptions { Views = ["underneath"] }, "expected side, front, top or three"),
            (new SheetOptions { Frames = 0 }, "--frames"),
            (new SheetOptions { Weapon = "none", State = "sheathed" }, "needs a weapon"),
            (new SheetOptions { Weapon = "pair:micro-sword+micro-axe" }, "ONE family"),
            (new SheetOptions { Weapon = "pair:micro-sword" }, "two blades"),
            (new SheetOptions { Weapon = "pair:micro-sword+none" }, "each half of a pair"),
        })
        {
            try { PoseSheet.Make(junk with { Px = 0.3f }); return Fail($"{junk} was drawn"); }
            catch (ArgumentException e) when (e.Message.Contains(words)) { }
            catch (ArgumentException e) { return Fail($"{junk}: refused with \"{e.Message}\", expected it to say \"{words}\""); }
        }

        // A flag with no value, and an unknown flag, are the same turn-away.
        try { PoseSheet.Parse(["--frames"]); return Fail("a flag with no value was accepted"); } catch (ArgumentException) { }
        // An unknown flag and a flag missing its value must both throw ArgumentException from
        // Parse itself, before Make is reached.
        try { PoseSheet.Parse(["--wibble"]); return Fail("an unknown flag was accepted"); } catch (ArgumentException) { }

        var parsed = PoseSheet.Parse(["--weapon", "Axe", "--views", "side,top", "--frames", "5", "--px", "1.5"]);
        // The views list is split on the comma into exactly two entries, in the order given.
        return parsed is not null && parsed.Weapon == "Axe" && parsed.Frames == 5 && parsed.Px == 1.5f
            && parsed.Views is { Length: 2 } && parsed.Views[0] == "side" && parsed.Views[1] == "top";
    }

    // ----- the golden: the rig's matrices, pinned before they leave Draw (note 11) -

    /// <summary>
    /// The golden file's lines are what <c>Draw</c> puts on the screen for every scenario
    /// pose, so a green check means the numbers <c>Matrices</c> gives are the floats Draw
    /// computes. It is written by BW_RIG_GOLDEN=write; on a plain run it is only read,
    /// and a diff on it is the account of any change to a rig pose.
    /// </summary>
    private static bool GoldenHolds()
    {
        var rig = RigGolden.NewRig();
        string? path = RigGolden.GoldenPath();
        if (path is null) return Fail("no Belnozo.slnx above the exe, so no golden file to read");

        // Only the exact value "write" rewrites the golden; any other value reads it.
        bool write = Environment.GetEnvironmentVariable("BW_RIG_GOLDEN") == "write";
        if (write)
        {
            var made = new List<string>();
            // The golden is written from Draw's own output, while a plain run compares what
            // Matrices gives, so a pass ties the two together.
            foreach (var scenario in RigGolden.Scenarios()) made.AddRange(RigGolden.Drawn(rig, scenario));
            File.WriteAllLines(path, made);
            Console.WriteLine($"    wrote {made.Count} lines to {path}");
            return true;
        }

        if (!File.Exists(path)) return Fail(path + " is missing; BW_RIG_GOLDEN=write makes it");
        var now = new List<string>();
        foreach (var scenario in RigGolden.Scenarios()) now.AddRange(RigGolden.FromMatrices(rig, scenario));
        // Lines are compared number by number, not as text.
        return SameAsGolden(now, File.ReadAllLines(path));
    }

    /// <summary>
    /// The proof the sheet consumes the same matrices the game draws with: for every
    /// scenario pose, what Draw puts on the screen and what Matrices says it draws are the
    /// same lines in the same order.
    /// </summary>
    private static bool DrawsWhatItSays()
    {
        var rig = RigGolden.NewRig();
        int checks = 0;
        foreach (var scenario in RigGolden.Scenarios())
        {
            var drawn = RigGolden.Drawn(rig, scenario);
            var says = RigGolden.FromMatrices(rig, scenario);
            checks++;
            if (drawn.Count != says.Count)
                return Fail($"{scenario.Name}: Draw put {drawn.Count} things on the screen, Matrices names {says.Count}");
            for (int i = 0; i < drawn.Count; i++)
                if (drawn[i] != says[i])
                    return Fail($"{scenario.Name}: Draw drew {drawn[i]} where Matrices says {says[i]}");
        }
        // Over forty scenarios must run; fewer means the scenario list shrank, not that the rig
        // passed.
        return checks > 40;
    }

    /// <summary>Every coordinate in any golden line, as floats, so one can never pass by
    /// being parsed differently from the next.</summary>
    private static bool SameAsGolden(IReadOnlyList<string> now, IReadOnlyList<string> golden)
    {
        if (now.Count != golden.Count) return Fail($"{now.Count} lines now, {golden.Count} in the golden");

        for (int i = 0; i < now.Count; i++)
        {
            var a = now[i].Split('|');
            var b = golden[i].Split('|');
            // The first two fields name the line and must match exactly; only the fields after
            // them are numbers.
            if (a.Length != b.Length || a[0] != b[0] || a[1] != b[1])
                return Fail($"line {i + 1}: {a[0]}/{a[1]} where the golden has {b[0]}/{b[1]}");
            for (int f = 2; f < a.Length; f++)
            {
                var ax = a[f].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var bx = b[f].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (ax.Length != bx.Length) return Fail($"{a[0]}/{a[1]}: {ax.Length} numbers where the golden has {bx.Length}");
                for (int k = 0; k < ax.Length; k++)
                {
                    // Invariant culture, so a machine whose locale writes a decimal comma reads
                    // the golden the same way.
                    float x = float.Parse(ax[k], CultureInfo.InvariantCulture);
                    float y = float.Parse(bx[k], CultureInfo.InvariantCulture);
                    // Each number may drift by 1e-4 from the golden before the line fails.
                    if (MathF.Abs(x - y) > 1e-4f)
                        return Fail($"{a[0]}/{a[1]} number {k + 1} of field {f - 1}: {x} now, {y} in the golden");
                }
            }
        }
        return true;
    }
}
