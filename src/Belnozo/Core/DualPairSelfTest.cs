/*
 * Runs a list of self-checks for dual pairs and micro blades and reports the results. Run passes
 * each check's description and method to Check. Check runs the method, counts a thrown exception
 * as a failure, prints one pass or FAIL line and returns 0 or 1, and Run adds these up. Each check
 * collects its problems as text lines and ends with Report, which prints them and passes only if
 * there are none. Near, CellsOf, Rows and OldRulesNumbers supply the comparisons that M1AxeCore
 * uses to test a fresh axe's core, the micro axe fixture and an axe saved with the six-row core.
 */
namespace Belnozo.Core;

using System;
using System.Collections.Generic;
using System.Linq;
using Belnozo.Items;

/// <summary>
/// The dual pairs self-test: the forge's axe core and sword handle, the
/// starting Reach of a micro design, designs saved before reopening
/// identical, and the rules for pairing two micro blades. Each check prints
/// pass or FAIL, and Run returns how many failed.
/// </summary>
public static partial class DualPairSelfTest
    {
        /// <summary>
        /// The 22 checks run one after another, and a failing or throwing check doesn't stop the
        /// rest, so the total can be anything from 0 to 22.
        /// </summary>
        public static int Run()
        {
            // Each Check call adds exactly 0 or 1, so this ends as the number of failed checks.
            int fail = 0;
            fail += Check("M1 the axe's core is 4 rows: a fresh axe is 4 core cells (column 1, rows 0-3), the micro axe fixture spans 4/24 and deals damage, and an axe saved with the old 6-row core reloads with every cell it had, unchanged", M1AxeCore);
            fail += Check("M2 a sword's handle is its bottom 6 rows whatever its length - a dagger has no split of its own: the wooden dagger (rows 0-9) deals damage from its blade cells only, the core-only and the blade-less sword deal 0, and the bench's measure follows every edit", M2SwordHandle);
            fail += Check("M3 a new micro design has Reach 1.6, a sword with a 5-row blade the sword's 2.6 and a 5-row axe the axe's 2.4; ApplyTo and RefreshDrawn never write Reach, and a micro design saved to the shelf reopens identical", M3StartingReach);
            fail += Check("M4 the shipped census: every shipped sword and axe works out to the old rules' numbers, every shipped axe holds the old 6-row core, the handle is the bottom 6 rows for every shipped sword - and the weapons the rule makes micro are counted off the raw rows and printed", M4NothingShippedMoved);
            fail += Check("P1 MicroFamily is strict at the dial, right for each family (a sword by its blade, an axe by its whole length) and for Archetype.Dagger, None for everything else (a pair too) - and is the one test, asked by the forge of the item on the bench (its own archetype) live at the dial, and compared with the dial nowhere else", P1MicroFamily);
            fail += Check("M5 the rule by family, on weapons drawn by hand: the wooden dagger (rows 0-9) is micro, a 5-row blade is not, a blade-less sword is not; an axe 4 rows end to end is, 5 is not, a long haft under a small head is not, a short haft under a full-sized head is not", M5TheRuleByFamily);
            fail += Check("M6 the sheath rule and the one-hand / two-hand rule are untouched: they read the WHOLE drawing, handle and all, and the back starts above 70% of it", M6WholeLengthRulesUnchanged);
            fail += Check("M7 designs saved before any of this reopen identical: every shipped forged weapon's cells, reloaded twice more, its numbers the rules it was saved under give; a narrower-grid sword is re-centred once; a design saved under D0's split takes the sword's six-row band back", M7SavedDesignsReopenIdentical);
            fail += Check("P2 CanPair: two micro swords (identical or not), two micro axes, a hammer with an axe; never a sword with an axe, a pair either way, one blade with itself, a quest blade, a stackable, a sword with a 6-row blade", P2CanPair);
            fail += Check("P3 Make and Derive: every field of the pair's table, and the halves ARE the two objects that were dropped, untouched", P3MakeAndDerive);
            fail += Check("P4 Clone carries the pair deep: other objects, equal field by field, the copy re-derived from its own blades", P4CloneIsDeep);
            fail += Check("P5 saves round-trip a pair in a square, in the hand, on the ground and in a grave (looted after the load) - all resolved - and a save with no pair has no pair key and re-serialises byte-identical", P5SavesRoundTrip);
            fail += Check("P6 the load-time rules reach inside a pair: a tampered half is worked out again from its drawing, FollowLibrary and Resolve re-derive the pair", P6LoadTimeRules);
            fail += Check("P7 the gear gate reads a pair as its dearer blade: an untaught metal in either half refuses the pair", P7GearGate);
            fail += Check("P8 a pair is priced as its two blades and sold whole; salvage, the forge, the bench and the craftsman's bench never offer one", P8PriceAndBenches);
            fail += Check("P9 Combine: the pair takes the target's cell, the hand follows the cell rules and the highlight follows a held blade, and every busy state or moved blade refuses with nothing moved", P9Combine);
            fail += Check("P10 Separate: the very same two objects come back - right in the pair's cell, left through the one door, refused with nothing moved when there is no room, no cell, or busy hands", P10Separate);
            fail += Check("P11 PairDoors goes through the one door only: RelinquishItem out, GiveOrDrop in, and no direct clear of the bag or the body", P11OneDoor);
            fail += Check("P12 the library never holds a pair: the Portal opens on the right blade, Save writes nothing, a file's pair key is dropped on load, nothing shipped has one", P12LibraryNeverHoldsAPair);
            fail += Check("P13 a pair rides the hip: its length is its longer blade's, so two micro blades are belted weapons", P13PairRidesTheHip);
            fail += Check("P14 a pair on the ground is picked up whole: into the empty hand, else into the bag; a pair put down stays one thing on the ground", P14PairOnTheGround);
            fail += Check("P15 every refusal a pair door can give has words, and every character of them is one the bitmap font draws", P15RefusalWords);
            // The single summary line comes after every per-check line, because all the checks
            // have already run by this point.
            Console.WriteLine(fail == 0
                ? "All dual pairs checks passed."
                : $"{fail} dual pairs check(s) FAILED.");
            return fail;
        }

        /// <summary>
        /// The description only labels the printed line, and the delegate alone decides pass or
        /// fail.
        /// </summary>
        private static int Check(string what, Func<bool> check)
        {
            bool ok = false;
            // ok starts false, so only a delegate that returns true counts as a pass.
            try { ok = check(); }
            catch (Exception ex)
            {
                Console.WriteLine($"  FAIL  {what} - threw {ex.GetType().Name}: {ex.Message}");
                // A thrown check returns here after its one FAIL line, so it never also prints the
                // ordinary pass or FAIL line below.
                return 1;
            }
            Console.WriteLine(ok ? $"  pass  {what}" : $"  FAIL  {what}");
            return ok ? 0 : 1;
        }

        /// <summary>
        /// Check prints its own line only after the delegate returns, so these indented problem
        /// lines appear just above the FAIL line of the check that produced them.
        /// </summary>
        private static bool Report(List<string> bad)
        {
            foreach (var line in bad) Console.WriteLine($"    {line}");
            return bad.Count == 0;
        }

        /// <summary>
        /// The tolerance is absolute when b is at most 1 in size and relative above that. For b =
        /// 200 the allowed gap is 0.02, and for b = 0.5 it is 0.0001.
        /// </summary>
        private static bool Near(float a, float b, float tolerance = 0.0001f) =>
            MathF.Abs(a - b) <= tolerance * MathF.Max(1f, MathF.Abs(b));

        /// <summary>
        /// As a set, two designs compare equal whatever order their cells are stored in, and a cell
        /// listed twice counts once.
        /// </summary>
        private static HashSet<(int x, int y, ForgeLayer layer, ForgeMaterial material)> CellsOf(ForgeBlueprint print) =>
            new(print.Cells.Select(c => (c.X, c.Y, c.Layer, c.Material)));

        /// <summary>
        /// Turns the fraction of the grid a weapon spans back into a row count for messages, for
        /// example 0.1667 of a 24-row grid prints 4. Math.Round rounds halves to even.
        /// </summary>
        private static string Rows(ItemDefinition item, ForgeWeaponKind kind) =>
            $"{Math.Round(Sheaths.LengthFraction(item) * ForgeDesign.GridOf(kind).Height)}";

        // The old rules' damage and durability for a weapon's cells: per
        // material, its per-block value times sqrt(block count), summed. The
        // cells handle names count toward durability, the rest toward damage.
        private static (float damage, float durability) OldRulesNumbers(
            IEnumerable<(int x, int y, ForgeLayer layer, ForgeMaterial material)> cells,
            Func<int, int, bool> handle)
        {
            var head = new Dictionary<ForgeMaterial, int>();
            var all = new Dictionary<ForgeMaterial, int>();
            // Layer is ignored, so cells on different layers with the same material are counted
            // together.
            foreach (var (x, y, _, material) in cells)
            {
                var table = handle(x, y) ? all : head;
                // Counts blocks per material. For four iron cells off the handle, the damage term
                // below is iron's DamagePerBlock times sqrt(4) = 2.
                table[material] = table.GetValueOrDefault(material) + 1;
            }
            // The tuning and BenchSession.Quality are read at the moment of the call, so the
            // expected numbers use whatever scales are in force when the check runs.
            var tuning = CombatTuning.Current;
            float damage = head.Sum(kv =>
            {
                var m = ForgeMaterials.Get(kv.Key);
                return m.DamagePerBlock * MathF.Sqrt(kv.Value);
            });
            float durability = all.Sum(kv =>
            {
                var m = ForgeMaterials.Get(kv.Key);
                return m.DurabilityPerBlock * MathF.Sqrt(kv.Value);
            });
            // Only damage is multiplied by the bench quality. Durability takes only its own tuning
            // scale.
            return (damage * tuning.ForgeDamageScale * BenchSession.Quality,
                    durability * tuning.ForgeDurabilityScale);
        }

        // --- the checks --------------------------------------------------

        /// <summary>
        /// A fresh axe is 4 core cells (column 1, rows 0-3). The micro axe
        /// fixture spans 4 of 24 rows, is micro and deals damage. And a design
        /// whose document saved the six-row core from before reloads with every
        /// one of those cells: a saved design is never re-shifted, and it keeps
        /// its cells and its numbers.
        /// </summary>
        private static bool M1AxeCore()
        {
            var bad = new List<string>();

            var fresh = new ForgeDesign(ForgeWeaponKind.Axe);
            var freshCells = fresh.FilledCells().ToList();
            // Because there must be exactly four cells and each of rows 0 to 3 must appear, every
            // row holds exactly one core cell on column 1 of the middle layer.
            if (freshCells.Count != 4
                || !freshCells.All(c => c.X == 1 && c.Layer == ForgeLayer.Middle
                    && fresh.At(c.X, c.Y, c.Layer) is { IsCore: true })
                || !Enumerable.Range(0, 4).All(y => freshCells.Any(c => c.Y == y)))
            {
                bad.Add($"a fresh axe holds {freshCells.Count} cells (rows {string.Join(",", freshCells.Select(c => c.Y).Distinct().Order())}), not the 4-row core on column 1 rows 0-3");
            }

            var micro = MicroBladeFixture.Axe(ForgeMaterial.Iron);
            float span = Sheaths.LengthFraction(micro);
            // The expected span is below 1, so Near allows an absolute gap of only 1e-6 here.
            if (!Near(span, 4f / 24f, 1e-6f))
            {
                bad.Add($"the micro axe fixture spans {Rows(micro, ForgeWeaponKind.Axe)} rows ({span:0.000}): no axe can be micro");
            }
            // Damage comes from cells outside the handle, so zero damage here means the head was
            // counted as handle.
            if (micro.Stat(StatKind.Damage) <= 0f)
            {
                bad.Add($"the micro axe fixture deals no damage ({micro.Stat(StatKind.Damage):0.##}): its head is handle");
            }
            if (DualPairs.MicroFamily(micro) != BladeFamily.Axe)
            {
                bad.Add($"the micro axe fixture ({span:0.000}) is {DualPairs.MicroFamily(micro)}, not an Axe micro blade");
            }

            // Two wood cells on rows 4 and 5 of column 1 rebuild the six-row core that a design
            // saved under the old rule carries.
            var saved = MicroBladeFixture.Axe(ForgeMaterial.Iron).Forge.Clone();
            saved.Cells.Add(new ForgeCellData { X = 1, Y = 4, Layer = ForgeLayer.Middle, Material = ForgeMaterial.Wood });
            saved.Cells.Add(new ForgeCellData { X = 1, Y = 5, Layer = ForgeLayer.Middle, Material = ForgeMaterial.Wood });
            // The reference cell set is taken from the document before any load, so every reload
            // below is compared with what was saved.
            var oldCells = CellsOf(saved);
            var loaded = new ForgeDesign(saved.Kind, saved);
            var loadedCells = loaded.FilledCells().ToHashSet();
            if (!loadedCells.SetEquals(oldCells))
            {
                bad.Add($"the old 6-row axe reloaded with {loadedCells.Count} cells, not the {oldCells.Count} it was saved with");
            }
            if (!CellsOf(loaded.ToBlueprint()).SetEquals(oldCells))
            {
                bad.Add("the old 6-row axe's blueprint did not round-trip through a reload");
            }
            // Each reload starts from the previous one's blueprint, so a shift applied on any load
            // would build up and show in the third.
            var twice = new ForgeDesign(saved.Kind, loaded.ToBlueprint());
            var thrice = new ForgeDesign(saved.Kind, twice.ToBlueprint());
            if (!CellsOf(thrice.ToBlueprint()).SetEquals(oldCells)
                || twice.Width != loaded.Width || twice.Height != loaded.Height)
            {
                bad.Add("the old 6-row axe's cells moved on a second or third reload: a saved design must never be re-shifted");
            }
            // Rows 4 and 5 over the 4-row core are ordinary cells now and
            // reload as such; the core's top row stays permanent.
            var reloaded = new ForgeDesign(saved.Kind, saved);
            // Each removal test builds a fresh design from the saved document, so an earlier
            // removal can't change the next result.
            if (!reloaded.TryRemove(1, 5, ForgeLayer.Middle, out _))
            {
                bad.Add("row 5 of the old core is still permanent: it should reload as an ordinary cell");
            }
            reloaded = new ForgeDesign(saved.Kind, saved);
            if (!reloaded.TryRemove(1, 4, ForgeLayer.Middle, out _))
            {
                bad.Add("row 4 of the old core is still permanent: it should reload as an ordinary cell");
            }
            // Here success is the failure: row 3 is the 4-row core's top and must refuse removal.
            if (new ForgeDesign(saved.Kind, saved).TryRemove(1, 3, ForgeLayer.Middle, out _))
            {
                bad.Add("the core's top row (3) could be removed");
            }

            // And the numbers the rules it was saved under give, on the saved document.
            var (damage, durability) = OldRulesNumbers(oldCells, (x, _) => x < 3);
            if (!Near(loaded.ComputeDamage(), damage))
            {
                bad.Add($"the old axe's damage is {loaded.ComputeDamage():0.###} after the reload, the old rules' {damage:0.###}");
            }
            if (!Near(loaded.ComputeDurability(), durability))
            {
                bad.Add($"the old axe's durability is {loaded.ComputeDurability():0.###} after the reload, the old rules' {durability:0.###}");
            }

            // A new axe built over the 4-row haft and the old axe's drawing saved
            // and reloaded agree on pace, weight and blocks.
            var builder = MicroBladeFixture.AxeDesign(4, ForgeMaterial.Iron);
            // If either wood cell can't be placed, the comparison below is skipped, because the
            // two designs would not hold the same blocks.
            if (!builder.TryPlace(1, 4, ForgeLayer.Middle, ForgeMaterial.Wood)
                || !builder.TryPlace(1, 5, ForgeLayer.Middle, ForgeMaterial.Wood))
            {
                bad.Add("rows 4 and 5 above the 4-row haft could not be placed on a new axe");
            }
            else if (!Near(builder.ComputeAttackSpeed(), loaded.ComputeAttackSpeed())
                || !Near(builder.ComputeWeight(), loaded.ComputeWeight())
                || builder.BlockCount() != loaded.BlockCount())
            {
                bad.Add("a new axe built over the 4-row haft and the old 6-row axe reloaded disagree on pace, weight or blocks");
            }
            // M1 passes only when none of the checks above added a line.
            return Report(bad);
        }
    }
