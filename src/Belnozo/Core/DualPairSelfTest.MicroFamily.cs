using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Belnozo.Items;

namespace Belnozo.Core;

/// <summary>
/// A dagger is not an archetype of its own. It is a sword the player drew with a blade of
/// at most four rows (DualPairs.DaggerBladeFraction of the canvas). A hand axe is an axe
/// the player drew at most four rows end to end (DualPairs.HatchetLengthFraction). The rule
/// lives in one place, DualPairs.MicroFamily, which asks the item's Forge blueprint. There
/// is no separate archetype.
/// </summary>
public static partial class DualPairSelfTest
{
    // =====================================================================
    // P1, the item is its forge design
    // =====================================================================

    private static bool P1MicroFamily()
    {
        var bad = new List<string>();

        // A design's micro family is the item's, and a weapon's is the forge's, not the
        // archetype's.
        void Expect(string what, BladeFamily got, BladeFamily wanted)
        {
            if (got != wanted) { bad.Add($"{what} is {got}, not {wanted}"); }
        }

        // Read a forge design both ways: the drawing on its own, and the item it mints
        // worn as the given archetype. The two must agree, whatever symbol is worn.
        void AsItem(string what, ForgeDesign drawing, Archetype archetype,
            BladeFamily wanted, BladeFamily rule, int rows)
        {
            // Reading MicroFamily before the archetype changes makes the design compute an answer
            // first, so the check after it catches a stale cached answer that ignores the new
            // archetype.
            var unused = drawing.MicroFamily;
            drawing.ItemArchetype = archetype;
            ItemDefinition item = drawing.ToItemDefinition();
            item.Archetype = archetype;
            // MicroFamily follows what the item is worn as, while RuleFamily and MicroRows follow
            // only the drawing's kind; a Greatsword-worn 6-row sword keeps rule Sword and 6 rows
            // yet is not micro, and a spear or staff reads rule None and 0 rows.
            if (drawing.MicroFamily != wanted || DualPairs.MicroFamily(item) != wanted || drawing.RuleFamily != rule || drawing.MicroRows != rows)
            {
                bad.Add($"{what} as a {archetype}: the forge says {drawing.MicroFamily} (rule {drawing.RuleFamily}, {drawing.MicroRows} rows), the item {DualPairs.MicroFamily(item)}; wanted {wanted} (rule {rule}, {rows} rows)");
            }
        }

        // The fixtures: the Gamemaker's wooden dagger, an iron dagger, swords with longer
        // blades or none, and the micro axe and hammer.
        Expect("the Gamemaker's wooden dagger (rows 0-9, a 4-row blade)", DualPairs.MicroFamily(MicroBladeFixture.Sword(ForgeMaterial.Wood)), BladeFamily.Sword);
        Expect("the iron dagger fixture", DualPairs.MicroFamily(MicroBladeFixture.Sword(ForgeMaterial.Iron)), BladeFamily.Sword);
        Expect("a sword with a 5-row blade", DualPairs.MicroFamily(MicroBladeFixture.Sword(5, ForgeMaterial.Iron)), BladeFamily.None);
        Expect("a sword with a 6-row blade", DualPairs.MicroFamily(MicroBladeFixture.Sword(6, ForgeMaterial.Iron)), BladeFamily.None);
        Expect("a sword with no blade at all (a handle)", DualPairs.MicroFamily(MicroBladeFixture.Sword(0, ForgeMaterial.Iron)), BladeFamily.None);
        Expect("the micro axe fixture (4 rows end to end)", DualPairs.MicroFamily(MicroBladeFixture.Axe(ForgeMaterial.Iron)), BladeFamily.Axe);
        Expect("the 5-row axe", DualPairs.MicroFamily(MicroBladeFixture.Axe(5, ForgeMaterial.Iron)), BladeFamily.None);
        Expect("the micro hammer fixture", DualPairs.MicroFamily(MicroBladeFixture.Hammer(ForgeMaterial.Iron)), BladeFamily.Axe);

        // Long-hafted and short-hafted axes longer than four rows are not micro.
        Expect("a long-hafted axe with a 2-row head (18 rows end to end)", DualPairs.MicroFamily(MicroBladeFixture.HaftedAxe(18, 2, ForgeMaterial.Iron)), BladeFamily.None);
        Expect("a short-hafted axe with a full-sized head (10 rows)", DualPairs.MicroFamily(MicroBladeFixture.Axe(10, ForgeMaterial.Iron)), BladeFamily.None);

        // The stock Dagger measures a micro sword; every other stock weapon measures None.
        ItemDefinition dagger = ItemDefinition.NewWeapon(Archetype.Dagger);
        Expect($"the stock Dagger ({Sheaths.LengthFraction(dagger):0.000} of its canvas)", DualPairs.MicroFamily(dagger), BladeFamily.Sword);
        foreach (Archetype a in new[] { Archetype.Sword, Archetype.Greatsword, Archetype.Axe, Archetype.Hammer, Archetype.Staff, Archetype.Spear, Archetype.Bow, Archetype.Musket })
        {
            ItemDefinition weapon = ItemDefinition.NewWeapon(a);
            Expect($"the stock {a} ({Sheaths.LengthFraction(weapon):0.000})", DualPairs.MicroFamily(weapon), BladeFamily.None);
        }

        // A micro-length drawing worn as a spear, staff, bow or musket is not micro.
        foreach (Archetype a in new[] { Archetype.Spear, Archetype.Staff, Archetype.Bow, Archetype.Musket })
        {
            ItemDefinition thin = MicroBladeFixture.Sword(ForgeMaterial.Iron);
            thin.Archetype = a;
            Expect($"a micro-length {a}", DualPairs.MicroFamily(thin), BladeFamily.None);
        }
        // A Greatsword micro-length measures a Sword: the archetype is not part of it.
        ItemDefinition shortGreatsword = MicroBladeFixture.Sword(ForgeMaterial.Iron);
        shortGreatsword.Archetype = Archetype.Greatsword;
        Expect("a micro-length Greatsword", DualPairs.MicroFamily(shortGreatsword), BladeFamily.Sword);
        // A meal wearing a weapon's drawing, a tool wearing an axe's: not weapons.
        ItemDefinition meal = MicroBladeFixture.Sword(ForgeMaterial.Iron);
        meal.Category = ItemCategory.Food;
        Expect("a meal wearing the micro sword's drawing", DualPairs.MicroFamily(meal), BladeFamily.None);
        ItemDefinition tool = MicroBladeFixture.Axe(ForgeMaterial.Iron);
        tool.Category = ItemCategory.Material;
        Expect("a tool wearing the micro axe's drawing", DualPairs.MicroFamily(tool), BladeFamily.None);
        // A null item means nothing is held and must read None rather than throw.
        Expect("nothing in the hand", DualPairs.MicroFamily((ItemDefinition?)null), BladeFamily.None);

        // A pair is never micro, whatever its halves.
        ItemDefinition developerSet = DualPairs.Make(MicroBladeFixture.Sword(ForgeMaterial.Wood), MicroBladeFixture.Sword(ForgeMaterial.Iron));
        ItemDefinition byhand = DualPairs.Make(MicroBladeFixture.Axe(ForgeMaterial.Wood), MicroBladeFixture.Axe(ForgeMaterial.Iron));
        Expect("a pair of two micro swords", DualPairs.MicroFamily(developerSet), BladeFamily.None);
        Expect("a pair of two micro axes", DualPairs.MicroFamily(byhand), BladeFamily.None);
        Expect("the stock Dagger as one half of a pair", DualPairs.MicroFamily(DualPairs.Make(ItemDefinition.NewWeapon(Archetype.Dagger), ItemDefinition.NewWeapon(Archetype.Dagger))), BladeFamily.None);

        // The line can also be given as an argument: each fixture is judged against the
        // fraction passed in, and the dials themselves must still read 0.20.
        const float raised = 0.18181819f;
        // 0.16666667 is 4/24, the 4-row axe length itself, so by the same strict cut the micro axe
        // is not micro at that fraction.
        const float axeMicro = 0.16666667f;
        Expect($"a sword with a blade of {Sheaths.BladeFraction(MicroBladeFixture.Sword(ForgeMaterial.Iron)):0.#####} at the fraction {raised:0.#####}", DualPairs.MicroFamily(MicroBladeFixture.Sword(ForgeMaterial.Iron), raised), BladeFamily.None);
        Expect("a 3-row blade at 4/22", DualPairs.MicroFamily(MicroBladeFixture.Sword(3, ForgeMaterial.Iron), raised), BladeFamily.Sword);
        Expect($"an axe spanning {Sheaths.LengthFraction(MicroBladeFixture.Axe(ForgeMaterial.Iron)):0.#####} at the fraction {axeMicro:0.#####}", DualPairs.MicroFamily(MicroBladeFixture.Axe(ForgeMaterial.Iron), axeMicro), BladeFamily.None);
        Expect("a 4-row hammer at 5/24", DualPairs.MicroFamily(MicroBladeFixture.Hammer(ForgeMaterial.Iron), 5f / 24f), BladeFamily.Axe);
        Expect("a 5-row blade at 0.25", DualPairs.MicroFamily(MicroBladeFixture.Sword(5, ForgeMaterial.Iron), 0.25f), BladeFamily.Sword);
        // An 18-row axe is 18/24 = 0.75 of its zone, so it is under 0.80 and over 0.70.
        Expect("the 18-row long-hafted axe at 0.80", DualPairs.MicroFamily(MicroBladeFixture.HaftedAxe(18, 2, ForgeMaterial.Iron), 0.8f), BladeFamily.Axe);
        Expect("the 18-row long-hafted axe at 0.70", DualPairs.MicroFamily(MicroBladeFixture.HaftedAxe(18, 2, ForgeMaterial.Iron), 0.7f), BladeFamily.None);
        // The wooden dagger's 4-row blade is 4/22 = 0.1818, over 0.15.
        Expect("the wooden dagger at 0.15", DualPairs.MicroFamily(MicroBladeFixture.Sword(ForgeMaterial.Wood), 0.15f), BladeFamily.None);
        // The explicit-fraction calls above must leave the shared dials at the shipped 0.20
        // untouched.
        if (!Near(DualPairs.DaggerBladeFraction, 0.2f, 0.0001f) || !Near(DualPairs.HatchetLengthFraction, 0.2f, 0.0001f))
        {
            bad.Add($"the dials are {DualPairs.DaggerBladeFraction} and {DualPairs.HatchetLengthFraction}, not 0.20 and 0.20");
        }

        // Every drawing a player can hand shape: every sword blade 0-9, every axe length
        // 4-9, and hafts and heads of several sizes, each read both ways. The readout
        // counts its rows against the 22-row sword zone or the 24-row axe zone.
        var drawings = new List<(string What, ForgeDesign Drawing)>();
        for (var rows = 0; rows <= 9; rows++)
        {
            drawings.Add(($"a sword with a {rows}-row blade", MicroBladeFixture.SwordDesign(rows, ForgeMaterial.Iron)));
        }
        for (var width = 4; width <= 9; width++)
        {
            drawings.Add(($"an axe of {width} rows end to end", MicroBladeFixture.AxeDesign(width, ForgeMaterial.Iron)));
        }
        foreach (var haft in new[] { 4, 5, 8, 18 })
        {
            foreach (var head in new[] { 1, 2, 4 })
            {
                drawings.Add(($"an axe with a {haft}-row haft and a {head}-row head", MicroBladeFixture.HaftedAxeDesign(haft, head, ForgeMaterial.Iron)));
            }
        }
        foreach (var (what, design) in drawings)
        {
            ItemDefinition item = design.ToItemDefinition();
            BladeFamily family = DualPairs.MicroFamily(item);
            if (design.MicroFamily != family)
            {
                bad.Add($"{what}: the forge says {design.MicroFamily} and the micro test says {family}");
            }
            bool sword = design.Kind == ForgeWeaponKind.Sword;
            // A sword is judged by its blade alone, any other kind by its whole length end to end.
            var measured = sword ? Sheaths.BladeFraction(item) : Sheaths.LengthFraction(item);
            // The readout zone is 22 rows for a sword and 24 for an axe, and the item's measured
            // fraction must equal MicroRows divided by that zone to within 1e-6.
            if (design.MicroZoneRows != (sword ? 22 : 24) || !Near(measured, (float)design.MicroRows / (float)design.MicroZoneRows, 1e-06f))
            {
                bad.Add($"{what}: the readout counts {design.MicroRows} of {design.MicroZoneRows} rows, the item's fraction is {measured:0.#####}");
            }
        }

        // The fraction the mechanisms use is tuning data, so the dial can move: down,
        // the 3-row sword becomes a micro dagger and the 4-row axe an ordinary axe; up,
        // the 6-row sword becomes one. The forge, the item and the row readout must agree
        // at every dial. Restored afterwards.
        var active = CombatTuning.Current;
        // The dial is global tuning, so the loop swaps it and the finally block puts the saved
        // tuning back even if a check throws; the later AsItem checks assume the base 0.20 is in
        // force again.
        try
        {
            // The last fraction is 0.20, so the final pass also checks the drawings at the shipped
            // dial after the tuning has been swapped in.
            foreach (float fraction in new[] { 0.25f, 0.15f, 0.30f, 0.20f })
            {
                CombatTuning.Swap(DaggerSetSelfTest.WithMicroLines(fraction, fraction));
                foreach (var (what, design) in drawings)
                {
                    BladeFamily family = DualPairs.MicroFamily(design.ToItemDefinition());
                    bool micro = design.MicroFamily != BladeFamily.None;
                    // The forge's own count must agree: a drawing is micro only with at least one
                    // counted row and no more rows than the line allows, so a bladeless sword (0
                    // rows) is never micro at any dial.
                    bool forge = design.MicroRows > 0 && !(design.MicroRows > design.MicroRowsAtMost);
                    if (design.MicroFamily != family) { bad.Add($"{what}, the dial moved to {fraction:0.00}: the forge says {design.MicroFamily}, the micro test says {family}"); }
                    if (micro != forge) { bad.Add($"{what}, the dial at {fraction:0.00}: the forge says {design.MicroFamily} of {design.MicroRows} rows where {design.MicroRowsAtMost} is the most the line allows"); }
                    // A micro design must never also report itself as nearly micro; the two states
                    // exclude each other at every dial.
                    if (micro && design.IsNearMicro) { bad.Add($"{what}, the dial at {fraction:0.00}: the forge calls it micro and nearly micro at once"); }
                    // The cut is strict: at 0.20 a 4-row blade gives 4/22 = 0.1818 and is under,
                    // while a 5-row blade gives 5/22 = 0.2273 and is not; a 4-row axe gives 4/24 =
                    // 0.1667 and is under.
                    var under = design.MicroRows > 0 && (float)design.MicroRows / (float)design.MicroZoneRows < fraction;
                    if (micro != under) { bad.Add($"{what}, the dial at {fraction:0.00}: {design.MicroRows} of {design.MicroZoneRows} rows is {(under ? "under" : "not under")} the line, the forge says {design.MicroFamily}"); }
                }
            }
        }
        finally
        {
            CombatTuning.Swap(active);
        }
        if (!Near(DualPairs.DaggerBladeFraction, 0.2f, 0.0001f) || !Near(DualPairs.HatchetLengthFraction, 0.2f, 0.0001f))
        {
            bad.Add($"the dials were not put back: they read {DualPairs.DaggerBladeFraction} and {DualPairs.HatchetLengthFraction}");
        }

        // The forge's live answers and the item the drawing mints, worn as each symbol:
        // the item's Archetype is what the weapon is worn as, so the forge's answer must
        // follow it too. The fraction is the base dial, back in force after the previous loop.
        ForgeDesign asAxe = MicroBladeFixture.AxeDesign(4, ForgeMaterial.Iron);
        ForgeDesign asSword = MicroBladeFixture.SwordDesign(6, ForgeMaterial.Iron);
        AsItem("the micro axe drawing", asAxe, Archetype.Axe, BladeFamily.Axe, BladeFamily.Axe, 4);
        AsItem("the micro axe drawing", asAxe, Archetype.Staff, BladeFamily.None, BladeFamily.None, 0);
        AsItem("the micro axe drawing", asAxe, Archetype.Hammer, BladeFamily.Axe, BladeFamily.Axe, 4);
        AsItem("a sword drawing with a 6-row blade", asSword, Archetype.Sword, BladeFamily.None, BladeFamily.Sword, 6);
        AsItem("a sword drawing with a 6-row blade", asSword, Archetype.Dagger, BladeFamily.Sword, BladeFamily.Sword, 6);
        AsItem("a sword drawing with a 6-row blade", asSword, Archetype.Spear, BladeFamily.None, BladeFamily.None, 0);
        AsItem("a sword drawing with a 6-row blade", asSword, Archetype.Greatsword, BladeFamily.None, BladeFamily.Sword, 6);

        // A fresh design mints its own kind's archetype, and a spear is not measured by
        // the micro rule.
        if (new ForgeDesign(ForgeWeaponKind.Axe).ItemArchetype != Archetype.Axe || new ForgeDesign(ForgeWeaponKind.Spear).RuleFamily != BladeFamily.None)
        {
            bad.Add("a new design is not the grid's own item, or a spear is measured by the micro rule");
        }

        // The shape guard: MicroFamily measures through Sheaths, the design asks
        // MicroFamily, and nothing else compares a length with the dial. The scan walks
        // the source folders themselves; obj and bin hold generated source and are skipped.
        string root = SourceRoot();
        string dualPairs = Code(Path.Combine(root, "Items", "DualPairs.cs"));
        string forgeDesign = Code(Path.Combine(root, "Items", "ForgeDesign.cs"));
        string sheaths = Code(Path.Combine(root, "Items", "Sheaths.cs"));
        string screen = Code(Path.Combine(root, "Core", "ForgeScreen.cs"));
        if (!dualPairs.Contains("Sheaths.BladeFraction("))
        {
            bad.Add("DualPairs.cs does not measure a sword with Sheaths.BladeFraction");
        }
        if (!dualPairs.Contains("Sheaths.LengthFraction("))
        {
            bad.Add("DualPairs.cs does not measure an axe with Sheaths.LengthFraction");
        }
        if (dualPairs.Contains("GridOf(") || dualPairs.Contains("SpanFraction(") || dualPairs.Contains("BladeSpanFraction("))
        {
            bad.Add("DualPairs.cs measures a drawing's length itself");
        }
        if (!forgeDesign.Contains("DualPairs.MicroFamily("))
        {
            bad.Add("ForgeDesign.cs does not ask DualPairs.MicroFamily what the design is");
        }
        if (forgeDesign.Contains("Sheaths.SpanFraction(") || forgeDesign.Contains("Sheaths.BladeFraction(") || forgeDesign.Contains("Sheaths.LengthFraction(") || forgeDesign.Contains("Sheaths.BladeSpanFraction("))
        {
            bad.Add("ForgeDesign.cs measures the micro line itself");
        }
        // GridOf must appear exactly once in ForgeDesign.cs, its own definition; a second match
        // means the design reads a grid size for a length of its own instead of asking DualPairs.
        if (Regex.Matches(forgeDesign, @"GridOf\(").Count != 1)
        {
            bad.Add($"ForgeDesign.cs mentions GridOf {Regex.Matches(forgeDesign, @"GridOf\(").Count} times (its own definition is the one): it looks a grid up for a length of its own");
        }
        // Sheaths.cs may call GridOf only once as well, so every fraction it returns is taken
        // against the same grid size.
        if (Regex.Matches(sheaths, @"GridOf\(").Count != 1)
        {
            bad.Add($"Sheaths.cs looks a grid up {Regex.Matches(sheaths, @"GridOf\(").Count} times: GridRows should be the one place");
        }
        if (Regex.IsMatch(screen, @"Sheaths\.|SpanFraction|BladeFraction"))
        {
            bad.Add("ForgeScreen.cs measures a weapon itself instead of asking the design");
        }
        var comparison = new Regex(@"[<>]=?\s*(DualPairs\.)?(DaggerBladeFraction\b|HatchetLengthFraction\b|MicroLine\()|\b(DaggerBladeFraction|HatchetLengthFraction)\s*[<>]");
        foreach (string file in Directory.EnumerateFiles(root, "*.cs", SearchOption.AllDirectories))
        {
            string name = Path.GetFileName(file);
            // Self-test files and DualPairs.cs are skipped because they are meant to name the
            // dials; obj and bin are skipped by path segment, so a folder merely ending in those
            // letters is still scanned.
            if (name.Contains("SelfTest") || name == "DualPairs.cs" || file.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}") || file.Contains($"{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}"))
            {
                continue;
            }
            if (comparison.IsMatch(Code(file)))
            {
                bad.Add(name + " compares a length with the dial itself");
            }
        }

        return Report(bad);
    }

    /// <summary>
    /// A drawing by hand, every cell of it, in wood on the kind's whole grid. GridOf is
    /// the one place a grid's size is read from.
    /// </summary>
    private static ItemDefinition ByHand(ForgeWeaponKind kind, Archetype archetype, IEnumerable<(int X, int Y)> cells)
    {
        (int width, int height) = ForgeDesign.GridOf(kind);
        return new ItemDefinition
        {
            Id = "by_hand",
            Name = "By Hand",
            Category = ItemCategory.Weapon,
            Archetype = archetype,
            Forge = new ForgeBlueprint
            {
                Kind = kind,
                Width = width,
                Height = height,
                Cells = cells.Select(c => new ForgeCellData { X = c.X, Y = c.Y, Material = ForgeMaterial.Wood }).ToList()
            }
        };
    }

    /// <summary>
    /// An empty range (to below from) yields no cells rather than throwing, since Enumerable.Range
    /// rejects a negative count.
    /// </summary>
    private static IEnumerable<(int X, int Y)> Column(int x, int from, int to) =>
        Enumerable.Range(from, Math.Max(0, to - from + 1)).Select(y => (x, y));

    /// <summary>
    /// Cells are produced row by row from fromY to toY, each row covering fromX to toX inclusive.
    /// </summary>
    private static IEnumerable<(int X, int Y)> Block(int fromX, int toX, int fromY, int toY) =>
        Column(fromX, fromY, toY).SelectMany(c => Enumerable.Range(fromX, toX - fromX + 1).Select(x => (x, c.Y)));

    /// <summary>
    /// The rule every mechanism asks, measured by the family: an axe is a hand axe while
    /// it is four rows or fewer end to end, a sword is a dagger while its blade is one to
    /// four rows; nothing depends on the item's identity.
    /// </summary>
    private static bool M5TheRuleByFamily()
    {
        var bad = new List<string>();

        void Expect(string what, ItemDefinition item, BladeFamily wanted)
        {
            BladeFamily got = DualPairs.MicroFamily(item);
            if (got != wanted)
            {
                bad.Add($"{what} ({Sheaths.LengthFraction(item):0.000} of its grid end to end, blade {Sheaths.BladeFraction(item):0.000}) is {got}, not {wanted}");
            }
        }

        // A hand-drawn sword: a 6-row handle under 0-8 blade rows; only a 1- to 4-row
        // blade is a dagger.
        for (var rows = 0; rows <= 8; rows++)
        {
            ItemDefinition drawn = ByHand(ForgeWeaponKind.Sword, Archetype.Sword, Column(5, 0, 5 + rows));
            // Rows 0-5 are the handle, so a blade of rows rows ends on row 5 + rows; a blade of
            // zero rows or of more than four is not a dagger.
            Expect($"a hand-drawn sword, a 6-row handle and a {rows}-row blade ({6 + rows} rows in all)", drawn, rows >= 1 && rows <= 4 ? BladeFamily.Sword : BladeFamily.None);
            // Each blade row is one twenty-second of the sword zone, e.g. 3 rows = 0.13636.
            if (!Near(Sheaths.BladeFraction(drawn), rows / 22f, 1e-06f))
            {
                bad.Add($"the {rows}-row blade measures {Sheaths.BladeFraction(drawn):0.#####}, not {rows}/22");
            }
        }

        // Only the rows the blade occupies count, not the span up to its top: cells on rows 8 and
        // 9 give a 2-row blade, which is micro.
        ItemDefinition whole = ByHand(ForgeWeaponKind.Sword, Archetype.Sword, Column(5, 0, 5).Concat(Column(5, 8, 9)));
        Expect("a sword whose blade cells are on rows 8-9 only", whole, BladeFamily.Sword);

        ItemDefinition dagger = MicroBladeFixture.Sword(ForgeMaterial.Wood);
        List<int> drawnRows = dagger.Forge.Cells.Select(c => c.Y).ToList();
        if (drawnRows.Min() != 0 || drawnRows.Max() != 9)
        {
            bad.Add($"the wooden dagger fixture spans rows {drawnRows.Min()}-{drawnRows.Max()}, not the Gamemaker's 0-9");
        }
        Expect("the Gamemaker's wooden dagger (rows 0-9, handle rows 0-5, blade rows 6-9)", dagger, BladeFamily.Sword);
        Expect("the same sword with a 5-row blade (rows 6-10)", MicroBladeFixture.Sword(5, ForgeMaterial.Wood), BladeFamily.None);
        // The whole wooden dagger, handle included, must measure over the line, otherwise the
        // dagger test would pass even if the blade-only measure were replaced by the whole length.
        if (!(Sheaths.LengthFraction(dagger) > DualPairs.DaggerBladeFraction))
        {
            bad.Add($"the premise is wrong: the wooden dagger measures {Sheaths.LengthFraction(dagger):0.000} whole, not over the line");
        }

        // A sword that is all handle, or only the core, has no blade and is no dagger.
        Expect("a hand-drawn sword that is all handle (rows 0-5)", ByHand(ForgeWeaponKind.Sword, Archetype.Sword, Column(5, 0, 5)), BladeFamily.None);
        // Rows 0-3 lie inside the handle, so the drawing has no blade at all.
        Expect("a hand-drawn sword that is only the core (rows 0-3)", ByHand(ForgeWeaponKind.Sword, Archetype.Sword, Column(5, 0, 3)), BladeFamily.None);
        Expect("the forge's fresh sword (core only)", new ForgeDesign(ForgeWeaponKind.Sword).ToItemDefinition(), BladeFamily.None);

        // Axes: four rows end to end is a hand axe, anything longer is not.
        Expect("an axe 4 rows end to end (a 4-row haft, a 3-row head)", ByHand(ForgeWeaponKind.Axe, Archetype.Axe, Column(1, 0, 3).Concat(Block(2, 6, 1, 3))), BladeFamily.Axe);
        Expect("an axe 4 rows end to end with a 2-row head", ByHand(ForgeWeaponKind.Axe, Archetype.Axe, Column(1, 0, 3).Concat(Block(2, 6, 2, 3))), BladeFamily.Axe);
        Expect("an axe 5 rows end to end", ByHand(ForgeWeaponKind.Axe, Archetype.Axe, Column(1, 0, 4).Concat(Block(2, 6, 1, 4))), BladeFamily.None);
        Expect("a long-hafted axe: an 18-row haft under a 2-row head", ByHand(ForgeWeaponKind.Axe, Archetype.Axe, Column(1, 0, 17).Concat(Block(2, 6, 15, 16))), BladeFamily.None);
        Expect("a long-hafted axe with a tiny head: a 9-row haft under a 1-row head", ByHand(ForgeWeaponKind.Axe, Archetype.Axe, Column(1, 0, 8).Concat(Block(2, 6, 8, 8))), BladeFamily.None);
        Expect("a short-hafted axe with a full-sized head: a 4-row haft under a 10-row head", ByHand(ForgeWeaponKind.Axe, Archetype.Axe, Column(1, 0, 3).Concat(Block(2, 6, 0, 9))), BladeFamily.None);
        // Length is measured end to end over every cell, haft included: a 3-row head on a 7-row
        // haft is 7 rows and not micro.
        Expect("a small head standing on a haft that reaches 3 rows beyond it (7 rows end to end)", ByHand(ForgeWeaponKind.Axe, Archetype.Axe, Column(1, 0, 6).Concat(Block(2, 6, 4, 6))), BladeFamily.None);
        Expect("the micro axe fixture", MicroBladeFixture.Axe(ForgeMaterial.Iron), BladeFamily.Axe);
        Expect("the 5-row axe fixture", MicroBladeFixture.Axe(5, ForgeMaterial.Iron), BladeFamily.None);
        Expect("the long-hafted axe fixture (an 18-row haft, a 2-row head)", MicroBladeFixture.HaftedAxe(18, 2, ForgeMaterial.Iron), BladeFamily.None);
        Expect("the short-hafted axe with a full-sized head fixture (10 rows)", MicroBladeFixture.Axe(10, ForgeMaterial.Iron), BladeFamily.None);
        Expect("a normal axe (a 12-row haft, a 6-row head)", MicroBladeFixture.HaftedAxe(12, 6, ForgeMaterial.Iron), BladeFamily.None);

        // Ten rows in one column: a sword with a 4-row blade, but an axe longer than four rows.
        Expect("ten rows drawn as a sword", ByHand(ForgeWeaponKind.Sword, Archetype.Sword, Column(5, 0, 9)), BladeFamily.Sword);
        Expect("ten rows drawn as an axe", ByHand(ForgeWeaponKind.Axe, Archetype.Axe, Column(1, 0, 9)), BladeFamily.None);

        return Report(bad);
    }
}
