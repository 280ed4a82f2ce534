using Belnozo.Items;

namespace Belnozo.Core;

/// <summary>
/// Self-tests for dual-pair micro designs. A design that holds a handle and a blade derives its damage
/// from its blade (the cells from row 6 up) and its durability from its handle (rows 0-5), and the two
/// never answer each other's question. Drawn weapons also keep the reach they were given through a
/// re-save, a reload and a trip through the item shelf.
/// </summary>
public static partial class DualPairSelfTest {

    /// <summary>The forge turns a finished dual-pair design into an item whose damage is its blade
    /// and whose durability is its handle.</summary>
    private static bool M2SwordHandle() {
        var bad = new List<string>();

        // The wooden dagger fixture: a wooden handle on rows 0-5 with a blade on rows 6-9.
        var dagger = MicroBladeFixture.SwordDesign(4, ForgeMaterial.Wood);
        var cells = dagger.FilledCells().ToList();
        int col = dagger.CoreColumn;

        // The fixture has to span rows 0 to 9 with cells on both sides of row 6; otherwise the
        // sums below would not be testing a real split.
        if (cells.Min(c => c.Y) != 0 || cells.Max(c => c.Y) != 9
            || !cells.Any(c => c.Y >= 6) || !cells.Any(c => c.Y < 6)) {
            bad.Add($"the wooden dagger fixture spans rows {cells.Min(c => c.Y)}-{cells.Max(c => c.Y)}, not t" +
                $"he Gamemaker's 0-9 (a handle on 0-5, a blade on 6-9)");
        }
        // Every cell sits on the right side of the seat: rows 0-5 the handle, rows 6 and up the blade.
        var misplaced = new List<string>();
        int wrongSide = 0;
        foreach (var (x, y, _, _) in cells) {
            bool handle = dagger.IsHandleCell(x, y);
            misplaced.Add($"({x},{y}){(handle ? "H" : "B")}");
            // The forge's IsHandleCell is compared with the test's own InHandleZone, so a
            // disagreement on any cell counts as a wrong-side cell.
            if (handle != InHandleZone(x, y)) ++wrongSide;
        }
        Console.WriteLine($"    the wooden dagger's cells ({cells.Count}): {string.Join(" ", misplaced)}");
        if (wrongSide > 0) {
            bad.Add($"{wrongSide} of the wooden dagger's {cells.Count} cells are in the wrong zone " +
                $"(rows 0-5 are handle, rows 6 and up blade)");
        }
        if (dagger.HandleRows != 6) bad.Add($"the sword's handle band is {dagger.HandleRows} rows, not 6");

        float damage = dagger.ComputeDamage();
        if (damage <= 0f)
            bad.Add($"the wooden dagger deals {damage:0.##} damage though its blade (rows 6-9, " +
                $"{cells.Count(c => c.Y >= 6)} cells) is real");
        var bladeCells = cells.Where(c => !InHandleZone(c.X, c.Y)).ToList();
        var handleCells = cells.Where(c => InHandleZone(c.X, c.Y)).ToList();
        // The expected damage and durability come from OldRulesNumbers over the same cells with
        // the same zone test, so the forge's own sums are compared against an independent count.
        var (hand1, eve1) = OldRulesNumbers(cells, InHandleZone);
        float expectedDamage = hand1, expectedDurability = eve1;
        if (!Near(damage, expectedDamage))
            bad.Add($"the wooden dagger's damage is {damage:0.###}, its {bladeCells.Count} blade cells sum to " +
                $"{expectedDamage:0.###}");
        if (!Near(dagger.ComputeDurability(), expectedDurability))
            bad.Add($"the wooden dagger's durability is {dagger.ComputeDurability():0.###}, its {handleCells.Count} " +
                $"handle cells sum to {expectedDurability:0.###}");

        // The split is one-way: repainting the core - a handle cell - must not move the damage, and a
        // change to the blade must not move the durability.
        float damageBefore = dagger.ComputeDamage(), durabilityBefore = dagger.ComputeDurability();
        // Column col on row 0 is a core cell in the handle zone, so it should raise durability and
        // leave damage as it was.
        dagger.TryRepaint(col, 0, ForgeLayer.Middle, ForgeMaterial.Steel);
        if (!Near(dagger.ComputeDamage(), damageBefore) || dagger.ComputeDurability() <= durabilityBefore)
            bad.Add("repainting a core (handle) cell moved the damage, or did not move the durability");

        // The baseline durability is taken again because the handle repaint above has already
        // raised it.
        durabilityBefore = dagger.ComputeDurability();
        // Column col - 1 on row 6 is the lowest blade row, one column off the core, so this
        // repaint tests the blade side of the one-way split.
        dagger.TryRepaint(col - 1, 6, ForgeLayer.Middle, ForgeMaterial.Steel);
        if (dagger.ComputeDamage() <= damageBefore || !Near(dagger.ComputeDurability(), durabilityBefore))
            bad.Add("repainting a blade cell did not move the damage, or moved the durability");

        // A design with no blade is all handle: no damage, but real durability.
        var bareDesigns = new[] {
            ("core-only", new ForgeDesign(ForgeWeaponKind.Sword)),
            ("handle-only (rows 0-5)", MicroBladeFixture.SwordDesign(0, ForgeMaterial.Iron)) };
        foreach (var (name, bare) in bareDesigns) {
            var bareCells = bare.FilledCells().ToList();
            if (bare.ComputeDamage() != 0f || bare.ComputeDurability() <= 0f
                || !bareCells.All(c => bare.IsHandleCell(c.X, c.Y)))
                bad.Add($"the {name} sword is not all handle with damage 0 (damage {bare.ComputeDamage():0.##}" +
                    $", durability {bare.ComputeDurability():0.##})");
        }

        // Every blade length: the zones stay rows 0-5 / 6 and up, the blade starts on row 6, and only a
        // design with a blade deals damage.
        for (int bladeRows = 0; bladeRows <= 14; ++bladeRows) {
            var sword = MicroBladeFixture.SwordDesign(bladeRows, ForgeMaterial.Wood);
            var swordCells = sword.FilledCells().ToList();
            var swordBlade = swordCells.Where(c => c.Y >= 6).ToList();
            if (swordCells.Any(c => sword.IsHandleCell(c.X, c.Y) != (c.Y < 6)))
                bad.Add($"with a {bladeRows}-row blade the zones are not rows 0-5 / 6 and up");
            // A bladeless sword has no blade rows, so there is no minimum row to check and the
            // start-row test is skipped.
            if (swordBlade.Count != 0 && swordBlade.Min(c => c.Y) != 6)
                bad.Add($"with a {bladeRows}-row blade the first blade row is {swordBlade.Min(c => c.Y)}, not 6");
            if ((sword.ComputeDamage() > 0f) != (bladeRows > 0))
                bad.Add($"with a {bladeRows}-row blade the damage is {sword.ComputeDamage():0.##}");
        }

        // The bench's micro family and row count as a blade is built up and cut back.
        var growing = new ForgeDesign(ForgeWeaponKind.Sword);

        line("a fresh sword", BladeFamily.None, 0);

        // Rows 4 and 5 only extend the handle up to its top row, so neither the family nor the row
        // count should change yet.
        growing.TryPlace(col, 4, ForgeLayer.Middle, ForgeMaterial.Iron);
        growing.TryPlace(col, 5, ForgeLayer.Middle, ForgeMaterial.Iron);  // 5, the handle top
        line("the handle carried up to row 5", BladeFamily.None, 0);
        for (int rows = 1; rows <= 4; ++rows) {
            growing.TryPlace(col, 5 + rows, ForgeLayer.Middle, ForgeMaterial.Iron);
            line($"a blade of {rows} row(s)", BladeFamily.Sword, rows);
        }

        // A fifth blade row takes the design out of the micro family while MicroRows still reads
        // 5, so family and row count are checked separately.
        growing.TryPlace(col, 10, ForgeLayer.Middle, ForgeMaterial.Iron);
        line("a blade of 5 rows", BladeFamily.None, 5);

        // Removing row 10 goes back to a four-row blade, which must bring the Sword family back;
        // the change has to work in both directions.
        growing.TryRemove(col, 10, ForgeLayer.Middle, out _);
        line("cut back to 4 rows", BladeFamily.Sword, 4);
        // Taking out row 6, the lowest blade cell, counts as cutting the blade away, and the
        // expected state is None with 0 rows.
        growing.TryRemove(col, 6, ForgeLayer.Middle, out _);
        line("the blade cut away", BladeFamily.None, 0);

        void line(string what, BladeFamily family, int rows) {
            if (growing.MicroFamily != family || growing.MicroRows != rows)
                bad.Add($"{what}: the bench says {growing.MicroFamily} / {growing.MicroRows} rows, not {family} / {rows}");
        }
        return Report(bad);
    }

    /// <summary>Micro weapons start at the stock Dagger's reach 1.6, drawn swords and axes at their own
    /// stock reach, and a reach the Gamemaker sets survives a save and a reload.</summary>
    private static bool M3StartingReach() {
        // Tolerance is tighter than the default used by Near, and it is used for reach checks and
        // for comparing shelf round trips.
        const float Start = 1.6f, Tolerance = 0.0001f;
        var bad = new List<string>();
        void ExpectReach(string what, ItemDefinition item, float wanted) {
            float reach = item.Stat(StatKind.Reach);
            if (!Near(reach, wanted, Tolerance))
                bad.Add($"{what} has Reach {reach:0.##}, not {wanted:0.##}");
        }

        // Every micro fixture carries the stock Dagger's reach.
        float dagger = ItemDefinition.NewWeapon(Archetype.Dagger).Stat(StatKind.Reach);
        float sword = ItemDefinition.NewWeapon(Archetype.Sword).Stat(StatKind.Reach);
        float axe = ItemDefinition.NewWeapon(Archetype.Axe).Stat(StatKind.Reach);
        // The micro fixtures below are compared against the Dagger's reach as read, not the 1.6
        // constant, so this line is the only check that the stock value really is 1.6.
        if (!Near(dagger, Start)) bad.Add($"the stock Dagger's reach is {dagger:0.##}, not the 1.6 " +
            $"the forge starts a micro design at");
        ExpectReach("the micro sword fixture", MicroBladeFixture.Sword(ForgeMaterial.Iron), dagger);
        ExpectReach("the micro axe fixture", MicroBladeFixture.Axe(ForgeMaterial.Iron), dagger);
        ExpectReach("the micro hammer fixture", MicroBladeFixture.Hammer(ForgeMaterial.Iron), dagger);

        // Drawn pieces that are not micro take their own archetype's reach.
        ExpectReach("a new core-only sword design (no blade at all: nothing to measure, so not a dagger)",
            new ForgeDesign(ForgeWeaponKind.Sword).ToItemDefinition(), sword);
        ExpectReach("a new sword design with a 5-row blade", MicroBladeFixture.Sword(5, ForgeMaterial.Iron), sword);
        ExpectReach("a new 5-row axe design", MicroBladeFixture.Axe(5, ForgeMaterial.Iron), axe);
        ExpectReach("a new long-hafted axe with a small head", MicroBladeFixture.HaftedAxe(18, 2, ForgeMaterial.Iron), axe);

        // The Gamemaker's reach holds through a save and a reload: 2.0 is not either default, so a
        // surviving 2.0 is the design's own number coming back.
        foreach (var (what, fixture) in new[] { ("dagger", MicroBladeFixture.Sword(ForgeMaterial.Iron)),
                ("micro axe", MicroBladeFixture.Axe(ForgeMaterial.Iron)),
                ("sword with a 6-row blade", MicroBladeFixture.Sword(6, ForgeMaterial.Iron)) }) {
            fixture.SetStat(StatKind.Reach, 2.0f);
            // Rebuilding a design from the item's own forge data and applying it back is the bench
            // save; it must leave the Gamemaker's reach alone, so a 2.0 that survives shows
            // ApplyTo does not write Reach.
            new ForgeDesign(fixture.Forge!.Kind, fixture.Forge).ApplyTo(fixture);            // the bench save
            if (!Near(fixture.Stat(StatKind.Reach), 2.0f))
                bad.Add($"a re-saved {what} lost the Gamemaker's reach 2.0 (now {fixture.Stat(StatKind.Reach):0.##}) " +
                    $"- ApplyTo wrote Reach");
            // The reload path gets the same test: after RefreshDrawn rederives the drawn stats,
            // the 2.0 set above must still be there.
            ItemDatabase.RefreshDrawn(fixture);                                               // the reload
            if (!Near(fixture.Stat(StatKind.Reach), 2.0f))
                bad.Add($"a reloaded {what} lost the Gamemaker's reach 2.0 (now {fixture.Stat(StatKind.Reach):0.##}) " +
                    $"- RefreshDrawn wrote Reach");
        }

        // A dagger redrawn with two more blade rows is no longer micro, and keeps its own reach.
        var dagger2 = MicroBladeFixture.Sword(ForgeMaterial.Iron);
        dagger2.SetStat(StatKind.Reach, 2.0f);
        var restamped = new ForgeDesign(dagger2.Forge!.Kind, dagger2.Forge);
        // Rows 10 and 11 are added on top of the dagger's blade on rows 6-9, making six blade
        // rows, one more than the five that already ends micro.
        restamped.TryPlace(restamped.CoreColumn, 10, ForgeLayer.Middle, ForgeMaterial.Iron);
        restamped.TryPlace(restamped.CoreColumn, 11, ForgeLayer.Middle, ForgeMaterial.Iron);
        // Applying the design to the same item, not a new one, shows that leaving the micro family
        // keeps the Gamemaker's 2.0 and does not reset it to the sword's stock reach.
        restamped.ApplyTo(dagger2);
        // If the redrawn design were still micro, the reach check below would only repeat the save
        // test, so the premise is checked first.
        if (restamped.MicroFamily != BladeFamily.None)
            bad.Add("the premise is wrong: the dagger with two more blade rows is still micro");
        if (!Near(dagger2.Stat(StatKind.Reach), 2.0f))
            bad.Add($"a dagger redrawn as a sword with a 6-row blade took the reach {dagger2.Stat(StatKind.Reach):0.##}" +
                $", not its own 2.0");

        // Through the shelf: saved, loaded and loaded again, the micro sword and the micro axe come back
        // exactly as they went in (cells and stats alike).
        string folder = Path.Combine(Path.GetTempPath(), "belnozo_microshelf_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try {
            var made = new[] { MicroBladeFixture.Sword(ForgeMaterial.Iron), MicroBladeFixture.Axe(ForgeMaterial.Iron) };
            // 1.9 differs from both the stock reach and the 2.0 used above, so the axe's reach
            // coming back unchanged cannot be explained by either default.
            made[1].SetStat(StatKind.Reach, 1.9f);                                            // not the Gamemaker's 2
            var store = new ItemDatabase(folder, false);
            foreach (var item in made) store.Save(item);
            // Two trips are needed because the second loads what the first one saved again, so
            // anything lost on re-save shows up on trip 2.
            for (int trip = 1; trip <= 2; ++trip) {
                var reloaded = new ItemDatabase(folder, false);
                reloaded.Load();
                foreach (var item in made) {
                    var back = reloaded.Find(item.Id);
                    if (back?.Forge == null) { bad.Add($"{item.Id} did not come back from the shelf (trip {trip})"); continue; }
                    if (!CellsOf(back.Forge).SetEquals(CellsOf(item.Forge!)))
                        bad.Add($"{item.Id}'s cells changed on trip {trip} through the shelf");
                    foreach (var stat in new[] { StatKind.Damage, StatKind.Durability, StatKind.Weight,
                            StatKind.AttackSpeed, StatKind.Reach }) {
                        if (!Near(back.Stat(stat), item.Stat(stat), Tolerance))
                            bad.Add($"{item.Id}'s {stat} is {back.Stat(stat):0.###} after trip {trip} " +
                                $"through the shelf, {item.Stat(stat):0.###} as made");
                    }
                    // Saving the loaded copy back into the folder is what trip 2 then reads.
                    reloaded.Save(back);
                }
            }
        } finally { Directory.Delete(folder, true); }

        return Report(bad);
    }
    /// <summary>The test's own handle zone for a sword: the bottom six rows, whatever the blade's length.</summary>
    private static bool InHandleZone(int x, int y) => y < 6;
}
