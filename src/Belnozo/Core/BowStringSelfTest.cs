/*
 * Runs a headless suite of bow-string checks and returns how many failed. Run passes each check
 * through Check, which prints a pass or FAIL line and turns a thrown exception into a failure;
 * checks that collect several problems print them through Report. Fixtures build bows from a fresh
 * ForgeDesign: Limbed lays wood limbs out to the string's column, Strung shortens such a bow, and
 * GripAnd adds one block through a blueprint. The later checks drive a real ForgeScreen with
 * Widgets and a UiRenderer inside AtTheBench, which saves a bow to a temp folder, sets
 * ForgeChrome.Canvas and puts both back afterwards. BenchSession and CombatTuning are
 * process-wide, so Run closes the session first and Numbers swaps the tuning back in a finally.
 */
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// The headless checks against the Gamemaker's tensioning lever on the bench's bows.
/// The run has no window and no GL context, so every check is the forge's own numbers, the UI
/// against synthetic input, or <see cref="EntityManager"/> fired with a throwaway world.
///
/// <para>The ruling: at full length a string fires at four fifths of a bow's pace, each step
/// in 5% back, and every blow softens to match, so damage a second never moves. A bow with a
/// loose string is not kept to fire - the string needs a block at each end.</para>
/// </summary>
public static class BowStringSelfTest
{
    /// <summary>
    /// Canvas size used for every UI frame and for ForgeChrome.Canvas, so the fixed click point
    /// used for the FORGE button is read against this same layout.
    /// </summary>
    private const int W = 1920;
    private const int H = 1080;

    /// <summary>
    /// Returns the count of failed checks, zero when all pass; each Check adds at most one, so
    /// several problems inside one check still count once.
    /// </summary>
    public static int Run()
    {
        int failures = 0;

        // BenchSession is process-wide, so close whatever was left open before the checks start.
        BenchSession.Close();

        // The checks run one after another in this order and share process state such as
        // CombatTuning.Current and ForgeChrome.Canvas, so each one that changes shared state
        // restores it itself.
        failures += Check("the Gamemaker's numbers are the code's own: four fifths at full length, "
            + "a twentieth back a step", Numbers);
        failures += Check("a full-length string fires at the full-length share of a bow's pace and hits "
            + "as hard as its blocks say", FullLength);
        failures += Check("each step takes a cell off both ends, four at most, and the string "
            + "stays centred on the grip", Steps);
        failures += Check("the forge draws the string a bow is strung with, and the arrow leaves "
            + "the middle of it", Drawn);
        failures += Check("every step trades pace for blow, and damage a second never moves", SameDamageASecond);
        failures += Check("an arrow leaves a shortened bow sooner and softer, exactly as the forge said", Loosed);
        failures += Check("the string is not let out into a block, in any layer, and the refusal "
            + "names the square", IntoABlock);
        failures += Check("an end is tied by a block on it, past it or beside it, in any layer - "
            + "and by nothing else", Tied);
        failures += Check("both ways a shipped bow ties its string hold at full length", ShippedStyles);
        failures += Check("the string survives a save, a load, a copy and a reopen; a full-length "
            + "file never mentions it", Kept);
        failures += Check("a bow with a loose string is not kept: SAVE DESIGN, FORGE and the leaving prompt "
            + "refuse and say why", NotKept);
        failures += Check("the rail's plus and minus set the string, and a plus into a block "
            + "flashes the refusal and the square", Rail);
        failures += Check("the forge's readout says the string's length and the pace it gives", Readout);

        // The summary line is printed whatever the result; the caller gets the number through the
        // return value.
        Console.WriteLine(failures == 0
            ? "All bow string checks passed."
            : $"{failures} bow string check(s) FAILED.");
        return failures;
    }

    /// <summary>
    /// Runs one check and prints its description after "pass" or "FAIL"; an exception counts as a
    /// failure and prints its type and message, so one throwing fixture does not stop the rest of
    /// Run.
    /// </summary>
    private static int Check(string what, Func<bool> check)
    {
        bool passed;
        try { passed = check(); }
        catch (Exception e)
        {
            Console.WriteLine($"  FAIL  {what} - threw {e.GetType().Name}: {e.Message}");
            return 1;
        }
        Console.WriteLine((passed ? "  pass  " : "  FAIL  ") + what);
        return passed ? 0 : 1;
    }

    /// <summary>
    /// Prints the reason indented under the check's line and returns false, so a check can end with
    /// "return Fail(...)" or "ok || Fail(...)".
    /// </summary>
    private static bool Fail(string why) { Console.WriteLine("    " + why); return false; }

    /// <summary>
    /// Prints every collected problem and passes only on an empty list; checks that keep going
    /// after a mismatch use it so one run shows all mismatches.
    /// </summary>
    private static bool Report(List<string> lines)
    {
        foreach (string line in lines) Console.WriteLine("    " + line);
        return lines.Count == 0;
    }

    /// <summary>The string's square, and its top and bottom cell, at full length.</summary>
    private static (int Column, int Top, int Bottom) FullString()
    {
        // A new bow starts strung at full length, so these rows are the full-length ends every
        // fixture measures against.
        ForgeDesign design = new(ForgeWeaponKind.Bow);
        return (design.StringColumn, design.StringTopRow, design.StringBottomRow);
    }

    /// <summary>One block in wood, unless the cell is already taken.</summary>
    private static void Lay(ForgeDesign design, int x, int y, ForgeLayer layer = ForgeLayer.Middle)
    {
        // A filled cell is left alone, so fixtures can lay over cells the design already has; a
        // refused placement throws, which Check reports as a failure of that check.
        if (design.At(x, y, layer).HasValue) return;
        if (!design.TryPlace(x, y, layer, ForgeMaterial.Wood))
            throw new InvalidOperationException($"the fixture stranded a block at ({x},{y},{layer})");
    }

    /// <summary>
    /// A bow with limbs running from its grip up and down to the given rows and out to the
    /// string's column, all in the middle layer.
    /// </summary>
    private static ForgeDesign Limbed(int topRow, int bottomRow)
    {
        // Vertical runs start at mid + 1 going up and at mid - 2 going down, leaving rows mid - 1
        // and mid to the design as built. Each horizontal run reaches StringColumn, so its last
        // cell sits on the string's square at topRow or bottomRow: on the end itself when given
        // top and bottom, one cell past it when given top + 1 and bottom - 1.
        ForgeDesign design = new(ForgeWeaponKind.Bow);
        int column = design.CoreColumn;
        int mid = design.Height / 2;
        for (int y = mid + 1; y <= topRow; y++) Lay(design, column, y);
        for (int x = column + 1; x <= design.StringColumn; x++) Lay(design, x, topRow);
        for (int y = mid - 2; y >= bottomRow; y--) Lay(design, column, y);
        for (int x = column + 1; x <= design.StringColumn; x++) Lay(design, x, bottomRow);
        return design;
    }

    /// <summary>A bow strung at <paramref name="steps"/> cells in at each end.</summary>
    private static ForgeDesign Strung(int steps)
    {
        (_, int top, int bottom) = FullString();
        // The limbs stop steps - 1 cells inside each full end, so once the string is taken in by
        // steps its ends sit one cell inside the tips. With three steps the top tip is at top - 2
        // and the top end at top - 3; with zero steps this is the full-length fixture at top + 1
        // and bottom - 1.
        ForgeDesign design = Limbed(top - steps + 1, bottom + steps - 1);
        // A refused shortening throws rather than returning a shorter bow than asked for, so the
        // calling check fails through Check.
        for (int i = 0; i < steps; i++)
            if (!design.TryShortenString())
                throw new InvalidOperationException($"step {i + 1} of {steps} was refused");
        return design;
    }

    /// <summary>A bare bow with one wood block added at the given cell.</summary>
    private static ForgeDesign GripAnd(int x, int y, ForgeLayer layer = ForgeLayer.Middle)
    {
        // Editing the blueprint and building a new design from it places the cell without
        // TryPlace, so Lay's refusal does not apply and a lone block two cells off the string can
        // be set up like one touching it.
        ForgeBlueprint blueprint = new ForgeDesign(ForgeWeaponKind.Bow).ToBlueprint();
        blueprint.Cells.Add(new ForgeCellData { X = x, Y = y, Layer = layer, Material = ForgeMaterial.Wood });
        return new ForgeDesign(ForgeWeaponKind.Bow, blueprint);
    }

    // ---------------------------------------------------------------------

    private static bool Numbers()
    {
        // The defaults are compared with == against the same float literals the ruling uses, so
        // exact equality is what is meant here.
        CombatConfig config = new();
        if (config.BowStringFullFireRate != 0.8f || config.BowStringFireRatePerStep != 0.05f)
            return Fail($"the code's defaults are {config.BowStringFullFireRate} of the pace at full length "
                + $"and {config.BowStringFireRatePerStep} back a step - the ruling is 0.8 and 0.05");

        // Swap installs the default config so StringFireRate and StringDamage read it rather than
        // the live tuning, and returns the previous config, which the finally puts back even when
        // a Fail returns early.
        CombatConfig saved = CombatTuning.Swap(config);
        try
        {
            // The expected share is 0.8 + 0.05 × steps: 0 steps give 0.8, 2 give 0.9, 4 give 1.0
            // of the bow's pace.
            float[] fire = { 0.8f, 0.85f, 0.9f, 0.95f, 1f };
            for (int steps = 0; steps <= 4; steps++)
                if (MathF.Abs(ForgeDesign.StringFireRate(steps) - fire[steps]) > 1e-5f)
                    return Fail($"{steps} steps in, a bow fires at {ForgeDesign.StringFireRate(steps):0.####} "
                        + $"of its pace, not {fire[steps]}");
            // For pace × damage to stay fixed the damage factor must be 0.8 / (0.8 + 0.05 ×
            // steps); only its two end points are checked here, 1 at full length and 0.8 at four
            // steps.
            if (MathF.Abs(ForgeDesign.StringDamage(0) - 1f) > 1e-6f)
                return Fail($"the full-length string hits at {ForgeDesign.StringDamage(0):0.####} of the "
                    + "blocks' damage, not all of it");
            if (MathF.Abs(ForgeDesign.StringDamage(4) - 0.8f) > 1e-5f)
                return Fail($"the shortest string hits at {ForgeDesign.StringDamage(4):0.####} "
                    + "of it, not four fifths");
        }
        finally { CombatTuning.Swap(saved); }
        return true;
    }

    /// <summary>
    /// Works out the expected pace and damage independently, from the plain bow archetype and the
    /// wood material table, and compares the bench's numbers and the finished item against them.
    /// </summary>
    private static bool FullLength()
    {
        (_, int top, int bottom) = FullString();
        // Tips one cell past each full-length end, the same full-length fixture Drawn,
        // SameDamageASecond and Loosed use.
        ForgeDesign design = Limbed(top + 1, bottom - 1);
        CombatConfig config = CombatTuning.Current;
        float basePace = ItemDefinition.NewWeapon(Archetype.Bow).Stat(StatKind.AttackSpeed);
        float pace = basePace * config.BowStringFullFireRate;
        // Damage is wood's per-block damage × √blocks × ForgeDamageScale, with no string factor at
        // full length; for example 16 blocks give four times the per-block figure before scaling.
        float damage = ForgeMaterials.Get(ForgeMaterial.Wood).DamagePerBlock
            * MathF.Sqrt(design.BlockCount()) * config.ForgeDamageScale;

        List<string> fail = new();
        if (MathF.Abs(design.ComputeAttackSpeed() - pace) > 1e-4f)
            fail.Add($"the bench says {design.ComputeAttackSpeed():0.###}/s for a full-length string, not {pace:0.###}/s");
        if (MathF.Abs(design.ComputeDamage() - damage) > 1e-3f)
            fail.Add($"the bench says {design.ComputeDamage():0.###} damage, the blocks alone {damage:0.###}");

        // The item definition is checked against the same expected numbers at the looser 1e-3, so
        // what the bench shows and what the item carries cannot drift apart.
        ItemDefinition def = design.ToItemDefinition();
        if (MathF.Abs(def.Stat(StatKind.AttackSpeed) - pace) > 1e-3f
            || MathF.Abs(def.Stat(StatKind.Damage) - damage) > 1e-3f)
            fail.Add($"the bow comes out at {def.Stat(StatKind.AttackSpeed):0.###}/s and "
                + $"{def.Stat(StatKind.Damage):0.###} damage");

        if (fail.Count == 0)
            Console.WriteLine($"    full length: {pace:0.##}/s (the bow's own {basePace:0.##}/s x "
                + $"{config.BowStringFullFireRate}), {damage:0.##} damage from {design.BlockCount()} wood");
        return Report(fail);
    }

    /// <summary>
    /// Checks the string's geometry alone: where a new bow is strung, what each step moves, where
    /// the steps stop, and that a sword has no string.
    /// </summary>
    private static bool Steps()
    {
        ForgeDesign design = new(ForgeWeaponKind.Bow);
        int full = design.FullStringLength;
        // A new bow's bottom end is row 3 and its top end comes from BowStringTopRow for the
        // design's height, with trim 0 and the full length.
        if (design.StringTrim != 0 || design.StringLength != full
            || design.StringBottomRow != 3 || design.StringTopRow != ForgeDesign.BowStringTopRow(design.Height))
            return Fail($"a new bow is strung {design.StringBottomRow}..{design.StringTopRow}, not at full length");

        // Each pass keeps the previous ends so the move of each end can be checked against exactly
        // one cell in.
        for (int step = 1; step <= 4; step++)
        {
            int top = design.StringTopRow;
            int bottom = design.StringBottomRow;
            if (!design.TryShortenString()) return Fail($"step {step} was refused");
            if (design.StringTopRow != top - 1 || design.StringBottomRow != bottom + 1)
                return Fail($"step {step} moved the top end {design.StringTopRow - top} and the bottom end "
                    + $"{design.StringBottomRow - bottom}, not one cell in at each");
            if (design.StringLength != full - 2 * step)
                return Fail($"{step} steps in, the string is {design.StringLength} long, not {full - 2 * step}");
            // The middle of rows bottom..top inclusive is (bottom + top + 1) / 2; with a height of
            // 32, rows 3..28 give 16, which is 32 × 0.5, and each step keeps it there by moving
            // both ends.
            float middle = (design.StringBottomRow + design.StringTopRow + 1) * 0.5f;
            if (MathF.Abs(middle - design.Height * 0.5f) > 0.01f)
                return Fail($"{step} steps in, the string's middle is {middle}, the grip's {design.Height * 0.5f}");
        }
        // After four steps a fifth must be refused and leave the trim at 4; two cells a step over
        // four steps is the eight checked next.
        if (design.TryShortenString() || design.StringTrim != 4)
            return Fail("a fifth step was taken");
        if (full - design.StringLength != 8)
            return Fail($"the string came in {full - design.StringLength} cells in all, not eight");

        // A sword must refuse the step and keep trim 0; the || Fail returns false through Fail
        // when either part fails.
        ForgeDesign sword = new(ForgeWeaponKind.Sword);
        return (!sword.TryShortenString() && sword.StringTrim == 0) || Fail("a sword had a string to shorten");
    }

    /// <summary>
    /// Builds each bow's voxel model into a chunk and takes the lowest and highest y of any
    /// LinenCream cell as the drawn string, which must match the design's string rows at every trim
    /// from 0 to 4.
    /// </summary>
    private static bool Drawn()
    {
        (_, int top, int bottom) = FullString();
        List<string> fail = new();
        for (int steps = 0; steps <= 4; steps++)
        {
            ForgeDesign design = Limbed(top + 1, bottom - 1);
            for (int s = 0; s < steps; s++) design.TryShortenString();
            ItemDefinition def = design.ToItemDefinition();

            Chunk chunk = new(default);
            // Build returns a delegate, and calling it with the chunk writes the bow's voxels into
            // it.
            ForgeModelBuilder.Build(def.Forge)(chunk);
            int low = int.MaxValue, high = int.MinValue;
            // The scan covers all 32 × 32 × 32 cells, so the string is found wherever the builder
            // places it along x and z.
            for (int y = 0; y < 32; y++)
                for (int z = 0; z < 32; z++)
                    for (int x = 0; x < 32; x++)
                        if (chunk.Get(x, y, z) == BlockType.LinenCream)
                        {
                            low = Math.Min(low, y);
                            high = Math.Max(high, y);
                        }
            // The sentinels are only still crossed when no LinenCream cell was seen, which means
            // the model was drawn without a string.
            if (high < low)
            {
                fail.Add($"{steps} steps in, the bow was drawn with no string on it");
                continue;
            }
            if (low != design.StringBottomRow || high != design.StringTopRow)
                fail.Add($"{steps} steps in, the bow is strung {design.StringBottomRow}..{design.StringTopRow} "
                    + $"and drawn {low}..{high}");

            // The arrow's release point must lie within one unit of the drawn string's middle,
            // computed the same way as in Steps.
            float release = RangedHold.ReleaseUnits(def);
            float middle = (low + high + 1) * 0.5f;
            if (MathF.Abs(release - middle) > 1f)
                fail.Add($"{steps} steps in, the arrow leaves at {release:0.##} and the drawn "
                    + $"string's middle is {middle:0.##}");
        }
        return Report(fail);
    }

    /// <summary>
    /// Checks that shortening trades pace for blow so damage a second stays at the full-length
    /// figure for every step.
    /// </summary>
    private static bool SameDamageASecond()
    {
        CombatConfig config = CombatTuning.Current;
        (_, int top, int bottom) = FullString();
        ForgeDesign design = Limbed(top + 1, bottom - 1);
        float basePace = ItemDefinition.NewWeapon(Archetype.Bow).Stat(StatKind.AttackSpeed);

        float pace = design.ComputeAttackSpeed();
        float damage = design.ComputeDamage();
        // At full length damage is unscaled, so pace × damage divided by basePace × damage must
        // equal the full-length share, 0.8.
        float wholeBow = pace * damage;
        if (MathF.Abs(wholeBow / (basePace * damage) - config.BowStringFullFireRate) > 1e-4f)
            return Fail($"at full length it does {wholeBow / (basePace * damage):0.###} of the old damage a second");

        List<string> fail = new();
        float prevPace = pace, prevDamage = damage;
        for (int steps = 1; steps <= 4; steps++)
        {
            design.TryShortenString();
            float stepPace = design.ComputeAttackSpeed();
            float stepDamage = design.ComputeDamage();

            // Expected pace for this step: basePace × (0.8 + 0.05 × steps), the same formula
            // Numbers checks with the defaults.
            float expectedPace = basePace
                * (config.BowStringFullFireRate + config.BowStringFireRatePerStep * steps);
            if (MathF.Abs(stepPace - expectedPace) > 1e-4f)
                fail.Add($"{steps} steps in: {stepPace:0.###}/s, not {expectedPace:0.###}/s");
            // Each step must be strictly faster and strictly softer than the one before, not
            // merely equal.
            if (!(stepPace > prevPace && stepDamage < prevDamage))
                fail.Add($"{steps} steps in: {stepPace:0.###}/s at {stepDamage:0.###} - not faster and softer "
                    + $"than {prevPace:0.###}/s at {prevDamage:0.###}");
            // The tolerance is relative, 1e-4 of the full-length figure, so it holds at any damage
            // scale.
            if (MathF.Abs(stepPace * stepDamage - wholeBow) > wholeBow * 1e-4f)
                fail.Add($"{steps} steps in: {stepPace * stepDamage:0.###} damage a second, where "
                    + $"full length does {wholeBow:0.###}");
            prevPace = stepPace;
            prevDamage = stepDamage;
        }
        if (fail.Count == 0)
            Console.WriteLine($"    {pace:0.##}/s x {damage:0.##} at full length, "
                + $"{prevPace:0.##}/s x {prevDamage:0.##} at the shortest: {wholeBow:0.##} a second either way");
        return Report(fail);
    }

    /// <summary>
    /// Fires real arrows through EntityManager in a throwaway world, with the item database in a
    /// uniquely named temp folder that the finally deletes.
    /// </summary>
    private static bool Loosed()
    {
        string root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "belnozo_bowstring_" + Guid.NewGuid());
        try
        {
            VoxelWorld world = new(null, 4242);
            ItemDatabase items = new(root);
            EntityManager entities = new(world, items, 7);

            (_, int top, int bottom) = FullString();
            ForgeDesign full = Limbed(top + 1, bottom - 1);
            // Same limbs as the full bow, then four shortenings, so the two bows differ only in
            // their string.
            ForgeDesign short_ = Limbed(top + 1, bottom - 1);
            for (int i = 0; i < 4; i++) short_.TryShortenString();

            (float Interval, float Damage)? nock(ForgeDesign design)
            {
                // Each nock builds a new player, so the first shot's cooldown, ammo and equipment
                // do not carry over to the second.
                Player player = new() { Position = new Vector3(0f, 120f, 0f) };
                foreach ((GearUse use, int tier) in GearTier.All())
                    player.Learn(GearTier.LearnId(use, tier));
                ItemDefinition def = design.ToItemDefinition();
                player.Inventory.TryAdd(def);
                player.EquipFromInventory(def);
                // Five arrows under the id "arrow" are added after the bow is equipped, so the
                // ranged shot has ammunition.
                ItemDefinition ammo = ItemDefinition.NewAmmo(AmmoKind.Arrow);
                ammo.Id = "arrow";
                ammo.Count = 5;
                player.Inventory.TryAdd(ammo);

                // A refused shot gives null, which the caller turns into a named failure for that
                // bow.
                if (!entities.FireRanged(player, player.Position, Vector3.UnitX, out _)) return null;
                // FireCooldown right after a shot is the interval to the next arrow, and the
                // newest projectile's damage less the player's attribute damage for this weapon
                // leaves the part that comes from the bow, so the two bows are compared on that
                // alone.
                return (player.FireCooldown,
                    entities.Projectiles[^1].Damage - player.AttributeDamagePerHit(def));
            }

            (float Interval, float Damage)? whole = nock(full);
            if (whole is null) return Fail("the full-length bow would not shoot");
            (float Interval, float Damage)? cut = nock(short_);
            if (cut is null) return Fail("the shortest bow would not shoot");

            List<string> fail = new();
            if (MathF.Abs(whole.Value.Interval - 1f / full.ComputeAttackSpeed()) > 1e-3f)
                fail.Add($"the full-length bow waits {whole.Value.Interval:0.###} s between arrows, "
                    + $"not {1f / full.ComputeAttackSpeed():0.###} s");
            if (MathF.Abs(cut.Value.Interval - 1f / short_.ComputeAttackSpeed()) > 1e-3f)
                fail.Add($"the shortest bow waits {cut.Value.Interval:0.###} s between arrows, "
                    + $"not {1f / short_.ComputeAttackSpeed():0.###} s");

            // Four steps scale the arrow by StringDamage(4), 0.8, so a 10-damage full-length arrow
            // should come out at 8.
            float expected = whole.Value.Damage * ForgeDesign.StringDamage(4);
            if (MathF.Abs(cut.Value.Damage - expected) > 1e-3f)
                fail.Add($"the shortest bow's arrow hits for {cut.Value.Damage:0.###}; the full length's "
                    + $"{whole.Value.Damage:0.###} taken down by the string is {expected:0.###}");
            if (fail.Count == 0)
                Console.WriteLine($"    full length: an arrow every {whole.Value.Interval:0.###} s for "
                    + $"{whole.Value.Damage:0.##}; shortest: every {cut.Value.Interval:0.###} s for "
                    + $"{cut.Value.Damage:0.##}");
            return Report(fail);
        }
        finally
        {
            // Cleanup errors are swallowed so a leftover temp folder never turns a passing check
            // into a failure.
            try { System.IO.Directory.Delete(root, true); } catch { /* not worth failing a check over */ }
        }
    }

    /// <summary>
    /// Limbed(top, bottom) lays the tips on both full-length ends; one step in, letting the string
    /// back out would run it into both tips.
    /// </summary>
    private static bool IntoABlock()
    {
        (int column, int top, int bottom) = FullString();
        List<string> fail = new();
        ForgeDesign design = Limbed(top, bottom);
        design.TryShortenString();

        // The tips lie on both full-length ends, so letting the string out is refused and names both.
        if (design.TryLengthenString(out List<(int X, int Y)> blocked) || design.StringTrim != 1)
            fail.Add("the string was let out through the tips laid over its ends");
        else if (!blocked.ToHashSet().SetEquals(new[] { (column, top), (column, bottom) }))
            fail.Add($"the refusal named {string.Join(" ", blocked)}, not the two tips at "
                + $"({column},{top}) and ({column},{bottom})");

        // With the top tip removed only the bottom one is in the way, so it must be the single
        // square named.
        design.TryRemove(column, top, ForgeLayer.Middle, out _);
        if (design.TryLengthenString(out blocked) || design.StringTrim != 1)
            fail.Add("the string was let out through the one tip left in its way");
        else if (blocked.Count != 1 || blocked[0] != (column, bottom))
            fail.Add("with only the bottom tip in the way, the refusal named " + string.Join(" ", blocked));

        // With both tips gone, lengthening must succeed and put the ends back on the full-length
        // rows.
        design.TryRemove(column, bottom, ForgeLayer.Middle, out _);
        if (!design.TryLengthenString(out blocked) || design.StringTrim != 0
            || design.StringTopRow != top || design.StringBottomRow != bottom)
            fail.Add("with the way clear the string would not come back out ("
                + string.Join(" ", blocked) + " named)");

        // At full length lengthening must fail with an empty list, so "nothing left to let out" is
        // told apart from a refusal over a block.
        if (design.TryLengthenString(out blocked) || blocked.Count > 0)
            fail.Add("a full-length string was let out further, or blamed a block for not going");

        // The material question is the same whichever layer the cell is in.
        ForgeDesign comfortable = Limbed(top + 1, bottom - 1);
        // Tips one past the full ends leave the full-length squares clear in the middle layer, so
        // only the back-layer blocks laid next can block.
        comfortable.TryShortenString();
        Lay(comfortable, column, top + 1, ForgeLayer.Back);
        Lay(comfortable, column, top, ForgeLayer.Back);
        // Only the back block on the end square itself, at top, may be named; the one at top + 1
        // lies past the end and is not in the string's way.
        if (comfortable.TryLengthenString(out blocked) || comfortable.StringTrim != 1)
            fail.Add("the string was let out through a block at the back of its square");
        else if (blocked.Count != 1 || blocked[0] != (column, top))
            fail.Add("a block at the back was not the square named: " + string.Join(" ", blocked));

        return Report(fail);
    }

    /// <summary>
    /// Checks which single blocks tie an end: a bare bow ties neither, one end alone is not tied,
    /// and blocks past both ends are.
    /// </summary>
    private static bool Tied()
    {
        (int column, int top, int bottom) = FullString();
        List<string> fail = new();
        ForgeDesign bare = new(ForgeWeaponKind.Bow);
        // StringTied must be false when neither end is tied; the one-end case below shows it needs
        // both.
        if (bare.StringEndTied(true) || bare.StringEndTied(false) || bare.StringTied)
            fail.Add("a bow with nothing but its grip has a string tied at an end");

        // Tied on the end cell itself, one cell past it, one inside it, and beside it in any
        // layer - never from a diagonal or two cells off.
        (int X, int Y, ForgeLayer Layer, string Where, bool Tie)[] hooked =
        {
            (column,     top,    ForgeLayer.Middle, "on the end",                    true),
            (column,     top + 1, ForgeLayer.Middle, "one past it",                  true),
            (column,     top - 1, ForgeLayer.Middle, "one inside it",                true),
            (column - 1, top,    ForgeLayer.Middle, "in front of it",                true),
            (column + 1, top,    ForgeLayer.Middle, "behind it",                     true),
            (column,     top + 1, ForgeLayer.Back,   "at the back, one past it",     true),
            (column - 1, top,    ForgeLayer.Front,  "at the front, in front of it",  true),
            (column - 1, top + 1, ForgeLayer.Middle, "diagonally past it",           false),
            (column + 1, top - 1, ForgeLayer.Middle, "diagonally inside it",         false),
            (column,     top + 2, ForgeLayer.Middle, "two past it",                  false),
            (column - 2, top,    ForgeLayer.Middle, "two in front of it",            false),
            (column,     top + 2, ForgeLayer.Back,   "at the back, two past it",     false),
        };
        // Each case builds two fresh designs, one per end, so a block near the top end is also
        // checked never to tie the bottom end.
        foreach ((int x, int y, ForgeLayer layer, string where, bool tie) in hooked)
        {
            if (GripAnd(x, y, layer).StringEndTied(true) != tie)
                fail.Add($"a block {where} {(tie ? "does not tie" : "ties")} the top end");
            if (GripAnd(x, y, layer).StringEndTied(false))
                fail.Add($"a block {where} of the TOP end ties the bottom one");
        }

        // One tied end is not a bow that can be fired.
        ForgeDesign oneEnd = GripAnd(column, bottom - 1, ForgeLayer.Middle);
        // One block one past the bottom end ties that end but must leave StringTied false.
        if (!oneEnd.StringEndTied(false)) fail.Add("a block one past the bottom end does not tie it");
        if (oneEnd.StringTied) fail.Add("a bow tied at the bottom only counts as tied at both ends");

        // The same bottom block plus one past the top end ties both ends, which StringTied must
        // report.
        ForgeBlueprint prong = GripAnd(column, bottom - 1, ForgeLayer.Middle).ToBlueprint();
        prong.Cells.Add(new ForgeCellData
        {
            X = column, Y = top + 1, Layer = ForgeLayer.Middle, Material = ForgeMaterial.Wood,
        });
        if (!new ForgeDesign(ForgeWeaponKind.Bow, prong).StringTied)
            fail.Add("a bow tied past both ends does not count as tied");
        return Report(fail);
    }

    /// <summary>
    /// Both shipped ways of finishing a bow must hold the string tied at full length: tips laid
    /// over the ends, as the seeded Hunter's Bow has, and tips hooked one past them.
    /// </summary>
    private static bool ShippedStyles()
    {
        (_, int top, int bottom) = FullString();
        List<string> fail = new();

        ForgeDesign huntersBow = ForgeSeeds.HuntersBow();
        if (!huntersBow.StringTied)
            fail.Add("the Hunter's Bow, its tips laid over the string's ends, has a loose string");
        // The trim is checked on the design and again on the item it produces, so the full length
        // survives into the item.
        if (huntersBow.StringTrim != 0 || huntersBow.ToItemDefinition().Forge.StringTrim != 0)
            fail.Add("the Hunter's Bow is not strung at full length");

        if (!Limbed(top + 1, bottom - 1).StringTied)
            fail.Add("a bow with its tips hooked one past the string's ends has a loose string");
        return Report(fail);
    }

    /// <summary>
    /// Saves three items into a unique temp folder and checks the string through the file text, a
    /// load, a reopened design, clones and out-of-range values.
    /// </summary>
    private static bool Kept()
    {
        string root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "belnozo_bowstring_" + Guid.NewGuid());
        try
        {
            string folder = System.IO.Path.Combine(root, "items");
            ItemDatabase items = new(folder);
            List<string> fail = new();

            (_, int top, int bottom) = FullString();
            // Strung(3) leaves the tips one past the shortened ends, so this bow is tied and can
            // be saved.
            ItemDefinition shortBow = Strung(3).ToItemDefinition();
            shortBow.Id = "short_bow";
            ItemDefinition fullBow = Limbed(top + 1, bottom - 1).ToItemDefinition();
            fullBow.Id = "full_bow";

            ForgeDesign sword = new(ForgeWeaponKind.Sword);
            // Walks up the sword's core column from row 0 to its first empty cell and lays wood
            // there, so the sword has a block beyond those it starts with.
            int centre = 0;
            while (sword.At(sword.CoreColumn, centre, ForgeLayer.Middle) is not null) centre++;
            Lay(sword, sword.CoreColumn, centre);
            ItemDefinition plainSword = sword.ToItemDefinition();
            plainSword.Id = "plain_sword";

            items.Save(shortBow);
            items.Save(fullBow);
            items.Save(plainSword);

            // The ordinal match on "\"stringTrim\": 3" also checks the writer's exact formatting,
            // including the space after the colon.
            if (!System.IO.File.ReadAllText(System.IO.Path.Combine(folder, "short_bow.json"))
                    .Contains("\"stringTrim\": 3", StringComparison.Ordinal))
                fail.Add("a bow taken in three steps was written without saying so");
            // A full-length bow and a sword must not contain the key in any casing, so a file with
            // trim 0 gains no extra line.
            foreach (string id in new[] { "full_bow", "plain_sword" })
                if (System.IO.File.ReadAllText(System.IO.Path.Combine(folder, id + ".json"))
                        .Contains("stringTrim", StringComparison.OrdinalIgnoreCase))
                    fail.Add($"{id}'s file mentions a string - a file with nothing to say about one "
                        + "must not gain the line");

            items.Load();
            ItemDefinition loadedShort = items.Find("short_bow")!;
            // A design rebuilt from the loaded blueprint must keep trim 3 and still be tied, and
            // its computed stats must match what the loaded item carries.
            ForgeDesign drawn = new(loadedShort.Forge!.Kind, loadedShort.Forge);
            if (loadedShort.Forge.StringTrim != 3 || drawn.StringTrim != 3 || !drawn.StringTied)
                fail.Add($"loaded and reopened, the bow is taken in {loadedShort.Forge.StringTrim} / "
                    + $"{drawn.StringTrim} (tied: {drawn.StringTied})");
            if (MathF.Abs(loadedShort.Stat(StatKind.AttackSpeed) - drawn.ComputeAttackSpeed()) > 1e-3f
                || MathF.Abs(loadedShort.Stat(StatKind.Damage) - drawn.ComputeDamage()) > 1e-3f)
                fail.Add($"loaded, it fires {loadedShort.Stat(StatKind.AttackSpeed):0.###}/s for "
                    + $"{loadedShort.Stat(StatKind.Damage):0.###}; its drawing says "
                    + $"{drawn.ComputeAttackSpeed():0.###}/s for {drawn.ComputeDamage():0.###}");

            // The full-length file has no stringTrim key, so loading it must give trim 0.
            if (items.Find("full_bow")!.Forge!.StringTrim != 0)
                fail.Add("a bow file with no string line did not load at full length");

            // A clone must keep the trim and count as a copy; changing only the trim on another
            // clone must break IsCopyOf.
            ItemDefinition copy = loadedShort.Clone();
            if (copy.Forge?.StringTrim != 3) fail.Add("a copy of the bow lost its string");
            if (!copy.IsCopyOf(loadedShort)) fail.Add("a copy of the bow is not taken for a copy of it");
            ItemDefinition restrung = loadedShort.Clone();
            restrung.Forge!.StringTrim = 1;
            if (restrung.IsCopyOf(loadedShort))
                fail.Add("a bow restrung is still taken for a copy of the old one");

            // A blueprint trim of 9 must be held to 4 when a bow design is built from it.
            ForgeBlueprint overshoot = loadedShort.Forge.Clone();
            overshoot.StringTrim = 9;
            if (new ForgeDesign(ForgeWeaponKind.Bow, overshoot).StringTrim != 4)
                fail.Add("a file taking the string in nine cells an end was not held to four");

            // A sword built from a blueprint carrying trim 2 must end with trim 0.
            ForgeBlueprint strung = plainSword.Forge.Clone();
            strung.StringTrim = 2;
            if (new ForgeDesign(ForgeWeaponKind.Sword, strung).StringTrim != 0)
                fail.Add("a sword read a string out of its file");

            return Report(fail);
        }
        finally
        {
            try { System.IO.Directory.Delete(root, true); } catch { /* not worth failing a check over */ }
        }
    }

    // ---------------------------------------------------------------------
    // The rail's two ways of setting the string, through the real ForgeScreen, the widgets
    // and the renderer.

    private static void Frame(ForgeScreen forge, Widgets widgets, UiRenderer ui)
    {
        // One full UI frame: the renderer begins at W × H, the widgets get a mouse at (-1, -1),
        // off the canvas, and the forge lays out and draws its controls.
        ui.Begin(W, H);
        widgets.BeginFrame(new Vector2(-1f, -1f));
        forge.Draw(W, H);
    }

    private static void Press(ForgeScreen forge, Widgets widgets, UiRenderer ui, Func<ForgeScreen, Vector2> where)
    {
        // A frame is drawn before the click so the widget positions chosen by where exist for this
        // layout.
        Frame(forge, widgets, ui);
        widgets.Click(where(forge));
    }

    /// <summary>Every file a save wrote: name to contents.</summary>
    private static Dictionary<string, string> Files(string folder) => System.IO.Directory
        .EnumerateFiles(folder, "*.json")
        .ToDictionary(path => System.IO.Path.GetFileName(path)!, System.IO.File.ReadAllText)!;

    /// <summary>
    /// True only when both folders hold the same file names with identical contents, used to prove
    /// a refused save wrote nothing.
    /// </summary>
    private static bool Same(Dictionary<string, string> a, Dictionary<string, string> b) =>
        a.Count == b.Count && a.All(pair => b.TryGetValue(pair.Key, out string? other) && other == pair.Value);

    /// <summary>
    /// Opens the forge at a bow with its tips laid on both string ends, and calls
    /// <paramref name="body"/> with everything it made.
    /// </summary>
    private static T AtTheBench<T>(Func<ForgeScreen, Widgets, UiRenderer, string, T> body)
    {
        // Each call gets its own temp folder, so checks never see one another's saved items.
        string root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "belnozo_bowstring_" + Guid.NewGuid());
        // The current canvas is kept here and restored in the finally, along with deleting the
        // folder, whatever body does.
        Vector2 first = ForgeChrome.Canvas;
        BenchSession.Close();
        ForgeChrome.Canvas = new Vector2(W, H);
        try
        {
            string folder = System.IO.Path.Combine(root, "items");
            ItemDatabase items = new(folder);
            (_, int top, int bottom) = FullString();
            // A bow with its tips on both full-length ends is saved and loaded, so the forge edits
            // an entry that really is in the database.
            ItemDefinition tipped = Limbed(top, bottom).ToItemDefinition();
            tipped.Id = "tipped_bow";
            items.Save(tipped);
            items.Load();
            UiRenderer ui = new();
            Widgets widgets = new(ui);
            ForgeScreen forge = new(widgets, items);
            forge.EditDesign(items.Find("tipped_bow")!);
            return body(forge, widgets, ui, folder);
        }
        finally
        {
            ForgeChrome.Canvas = first;
            try { System.IO.Directory.Delete(root, true); } catch { /* not worth failing a check over */ }
        }
    }

    private static bool NotKept()
    {
        // The tips sit on the full-length ends, so two steps in they lie two cells past the
        // string's ends and leave it loose, while one step in they lie one past and tie it again.
        return AtTheBench((forge, widgets, ui, folder) =>
        {
            List<string> fail = new();

            // Two bites out of it.
            Press(forge, widgets, ui, f => f.StringMinusForChecks);
            Press(forge, widgets, ui, f => f.StringMinusForChecks);
            // If the minus did not take two steps the rest of this check tests the wrong bow, so
            // it stops here.
            if (forge.StringTrimForChecks != 2)
                return Fail($"two presses of the minus left the string taken in {forge.StringTrimForChecks}");
            if (!forge.HasUnsavedWork) fail.Add("a restrung bow is not unsaved work, so leaving would never ask");

            // Snapshot of the saved files; every refusal below must leave them exactly as they
            // are.
            Dictionary<string, string> untouched = Files(folder);

            // SAVE DESIGN says so, and writes nothing.
            forge.SaveDesignForChecks();
            if (!Same(untouched, Files(folder))) fail.Add("SAVE DESIGN wrote a bow whose string hangs loose");
            // The notice must be the tie message and marked bad; the property pattern checks both
            // fields at once.
            if (forge.NoticeForChecks is not { Text: "TIE BOTH STRING ENDS TO THE BOW - EACH END MUST TOUCH A BLOCK",
                                               Bad: true })
                fail.Add($"SAVE DESIGN said \"{forge.NoticeForChecks.Text}\" (bad: {forge.NoticeForChecks.Bad})");

            // Leaving that way says so too.
            forge.Update(10f);  // clear the notice left above
            // TrySaveWork is the save the leaving prompt makes, so it must return false and write
            // nothing while the string is loose.
            if (forge.TrySaveWork())
                fail.Add("the save the leaving prompt makes went through");
            if (!Same(untouched, Files(folder))) fail.Add("the save the leaving prompt makes wrote a loose-strung bow");
            if (forge.NoticeForChecks is not { Text: "TIE BOTH STRING ENDS TO THE BOW - EACH END MUST TOUCH A BLOCK",
                                               Bad: true })
                fail.Add("the leaving prompt's save said \"" + forge.NoticeForChecks.Text + "\"");

            // The FORGE button takes no press with the string loose; clear the notice above first.
            Vector2 forgeButton = new Vector2(ForgeChrome.ReadoutX + 212f, 912f);
            // Ten seconds of update clears the previous notice, so an empty notice after the press
            // shows the button took no press at all.
            forge.Update(10f);
            Press(forge, widgets, ui, _ => forgeButton);
            // The press must neither change the files nor raise a notice.
            if (!Same(untouched, Files(folder)) || forge.NoticeForChecks.Text!.Length > 0)
                fail.Add("the FORGE button took a press with the string loose (\""
                    + forge.NoticeForChecks.Text + "\")");

            // And tying the end clears it: the string reaches both blocks again.
            Press(forge, widgets, ui, f => f.StringPlusForChecks);
            // One plus brings the ends back to one cell inside the tips, tying the string again.
            if (forge.StringTrimForChecks != 1)
                fail.Add($"a press of the plus left the string taken in {forge.StringTrimForChecks}, not 1");
            Press(forge, widgets, ui, _ => forgeButton);
            // With the string tied the FORGE button must write the bow, and its file must record
            // trim 1.
            if (Same(untouched, Files(folder)))
                fail.Add("with the string tied, the FORGE button saved nothing");
            else if (!System.IO.File.ReadAllText(System.IO.Path.Combine(folder, "tipped_bow.json"))
                         .Contains("\"stringTrim\": 1", StringComparison.Ordinal))
                fail.Add("the bow FORGE saved does not say its string is taken in a step");

            return Report(fail);
        });
    }

    /// <summary>
    /// Drives the rail's plus and minus buttons from full length to the shortest and back, then
    /// into the tips.
    /// </summary>
    private static bool Rail()
    {
        return AtTheBench((forge, widgets, ui, folder) =>
        {
            List<string> fail = new();
            (int column, int top, int bottom) = FullString();

            // At full length the plus does nothing at all - no refusal, no notice.
            Press(forge, widgets, ui, f => f.StringPlusForChecks);
            // A plus at full length must change nothing and leave the notice empty.
            if (forge.StringTrimForChecks != 0 || forge.NoticeForChecks.Text!.Length > 0)
                fail.Add($"the plus on a full-length string took it to {forge.StringTrimForChecks} and "
                    + $"said \"{forge.NoticeForChecks.Text}\"");

            // Five presses of the minus: four take, the fifth is held at the shortest.
            for (int i = 0; i < 5; i++)
                Press(forge, widgets, ui, f => f.StringMinusForChecks);
            // Four of the five presses take a step; the fifth must leave trim at 4.
            if (forge.StringTrimForChecks != 4)
                fail.Add($"five presses of the minus took the string in {forge.StringTrimForChecks} steps");

            // Three presses of the plus bring it back to one step in.
            for (int i = 0; i < 3; i++)
                Press(forge, widgets, ui, f => f.StringPlusForChecks);
            // Three plus presses from 4 leave trim at 1, one step short of the tips on the
            // full-length ends.
            if (forge.StringTrimForChecks != 1)
                fail.Add($"three presses of the plus from the shortest left the string taken in "
                    + $"{forge.StringTrimForChecks}, not 1");

            // The last step out runs into the tips laid on the string's ends: refused, with both
            // tips lit and the reason up.
            Press(forge, widgets, ui, f => f.StringPlusForChecks);
            // This plus would run the string into both tips, so trim must stay 1.
            if (forge.StringTrimForChecks != 1)
                fail.Add("the plus let the string out through the tips in its way");
            if (forge.NoticeForChecks is not
                    { Text: "MATERIAL IN THE WAY - THE STRING CANNOT GROW INTO A BLOCK", Bad: true })
                fail.Add($"the refused plus said \"{forge.NoticeForChecks.Text}\" "
                    + $"(bad: {forge.NoticeForChecks.Bad})");
            // Both tip squares, and only those, must be lit as in the way, compared as sets.
            if (!forge.InTheWayForChecks.ToHashSet().SetEquals(new[] { (column, top), (column, bottom) }))
                fail.Add("the refused plus lit " + string.Join(" ", forge.InTheWayForChecks) + ", not the two tips");

            // Ten seconds on, the refusal and its lit squares are gone.
            forge.Update(10f);
            // Ten seconds of update must clear both the notice and the lit squares.
            if (forge.InTheWayForChecks.Count > 0 || forge.NoticeForChecks.Text!.Length > 0)
                fail.Add("the refusal was still up ten seconds later");
            return Report(fail);
        });
    }

    /// <summary>
    /// Checks the readout text at full length and at the shortest string, each built with Strung so
    /// both bows are tied.
    /// </summary>
    private static bool Readout()
    {
        List<string> fail = new();
        foreach (int steps in new[] { 0, 4 })
        {
            ForgeDesign design = Strung(steps);
            List<string> lines = ForgeScreen.ReadoutLines(design);
            // The fire-rate line must end with the pace formatted exactly as ItemFacts formats
            // attack speed, so the readout and the item show the same figure.
            string pace = ItemFacts.Format(StatKind.AttackSpeed, design.ComputeAttackSpeed());
            // The length line is matched only by its ending: the current length, the text "OF "
            // and the full length, with no space before OF.
            string length = $"{design.StringLength}OF {design.FullStringLength}";
            if (!lines.Any(line => line.StartsWith("FIRE RATE - FROM THE STRING", StringComparison.Ordinal)
                    && line.EndsWith(pace, StringComparison.Ordinal)))
                fail.Add($"{steps} steps in, the readout never says the string gives {pace}: "
                    + string.Join(" | ", lines));
            if (!lines.Any(line => line.StartsWith("STRING", StringComparison.Ordinal)
                    && line.EndsWith(length, StringComparison.Ordinal)))
                fail.Add($"{steps} steps in, the readout never says the string is "
                    + $"{design.StringLength} of {design.FullStringLength}: " + string.Join(" | ", lines));
        }
        return Report(fail);
    }
}
