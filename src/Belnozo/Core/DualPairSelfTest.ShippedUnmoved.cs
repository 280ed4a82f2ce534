/*
 * Checks that each forged sword and axe in the item content with a non-empty cell list works out
 * the same under the current forge rules as under the old ones, and that three separate
 * micro-blade verdicts agree. It loads the weapons and rebuilds a ForgeDesign from each blueprint.
 * It compares that design's damage and durability with OldRulesNumbers, then measures the item's
 * length in rows against DualPairs' micro line, the item-based micro test and the design's own
 * verdict. Every problem becomes a string passed to Report, after a printed summary.
 */
using System.Text.Json;
using Belnozo.Items;

namespace Belnozo.Core;

public static partial class DualPairSelfTest
{
    static bool M4NothingShippedMoved()
    {
        var issues = new List<string>();

        var items = new ItemDatabase(Paths.Items, true);
        items.Load();

        int swordsChecked = 0, axesChecked = 0, forgedChecked = 0;
        var micro = new List<string>();
        string sizableNeg1 = "";
        double sizableOver = double.MaxValue;
        // Ordinal ordering by Id keeps the issue and summary order fixed, and decides ties for the
        // nearest weapon over the line.
        foreach (var item in items.Weapons.OrderBy(i => i.Id, StringComparer.Ordinal))
        {
            ForgeBlueprint? forge = item.Forge;
            // Weapons with no forge or no cells are skipped without being counted.
            if (forge is null || forge.Cells is not { Count: > 0 }) continue;

            var design = new ForgeDesign(forge.Kind, forge);
            switch (forge.Kind)
            {
                case ForgeWeaponKind.Sword:
                case ForgeWeaponKind.Axe:
                {
                    forgedChecked++;
                    bool sword = forge.Kind == ForgeWeaponKind.Sword;

                    var cells = design.FilledCells().ToList();
                    // The old rules put a sword's handle in rows below 6 and an axe's handle in
                    // columns below 3.
                    var (damage, durability) = OldRulesNumbers(cells,
                        sword ? (_, y) => y < 6
                              : (x, _) => x < 3);
                    if (!Near(design.ComputeDamage(), damage, 0.0001f) || !Near(design.ComputeDurability(), durability, 0.0001f))
                        issues.Add($"{item.Id} works out to damage {design.ComputeDamage():0.###} / durability {design.ComputeDurability():0.###}, the old rules' {damage:0.###} / {durability:0.###}");

                    // Despite the name, this holds the row of every drawn cell, handle or not.
                    var handleRows = forge.Cells.Select(c => c.Y).ToList();
                    int length, lengthRows;
                    if (sword)
                    {
                        swordsChecked++;
                        var blade = handleRows.Where(y => y >= 6).ToList();
                        // Blade length spans the lowest to highest blade row inclusive, gaps
                        // included, so blade rows 6 and 15 give 10.
                        length = blade.Count == 0 ? 0 : blade.Max() - blade.Min() + 1;
                        lengthRows = 22;
                        if (design.HandleRows != 6) issues.Add($"{item.Id}'s handle band is {design.HandleRows} rows, not 6");
                        if (cells.Any(c => design.IsHandleCell(c.X, c.Y) != (c.Y < 6)))
                            issues.Add($"{item.Id}'s handle is not its bottom 6 rows");
                    }
                    else
                    {
                        axesChecked++;
                        // An axe is measured over its whole drawing; cells are non-empty here, so
                        // Max and Min are safe.
                        length = handleRows.Max() - handleRows.Min() + 1;
                        lengthRows = 24;
                        // The design can be wider than the blueprint, so drawn cells are centred
                        // by half the difference: design width 9 and print width 5 give a shift of
                        // 2.
                        int shift = (design.Width - forge.Width) / 2;
                        var drawn = CellsOf(forge).Select(c => (c.Item1 + shift, c.Item2, c.Item3, c.Item4)).ToHashSet();
                        var shipped = design.ToBlueprint().Cells.Select(c => (c.X, c.Y, c.Layer, c.Material)).ToHashSet();
                        if (!shipped.SetEquals(drawn)) issues.Add($"{item.Id}'s cells did not round-trip through ForgeDesign(kind, print).ToBlueprint() ({drawn.Count} drawn, {shipped.Count} back)");

                        // Rows 0 to 5 each need a Middle-layer cell at column 1 of the shifted
                        // drawing.
                        for (int y = 0; y < 6; y++)
                            if (!drawn.Any(c => c.Item1 == 1 && c.Item2 == y && c.Item3 == ForgeLayer.Middle))
                                issues.Add($"{item.Id} has no cell at column 1, row {y}: it leaned on the old 6-row core, and now loses it");
                    }

                    // A sword blade of 8 rows gives 8 / 22 ≈ 0.364.
                    double size = (double)length / lengthRows;
                    // A zero length never counts as small, so a sword drawn with no blade rows is
                    // treated as not micro.
                    bool smallBlade = length > 0 && size < DualPairs.MicroLine(sword ? BladeFamily.Sword : BladeFamily.Axe);
                    var byName = DualPairs.MicroFamily(item);
                    if (smallBlade != (byName != BladeFamily.None)) issues.Add($"{item.Id} measures {length} of {lengthRows} rows ({size:0.000}) by its rows, and the micro test says {byName}");
                    if (byName != BladeFamily.None && byName != (sword ? BladeFamily.Sword : BladeFamily.Axe)) issues.Add($"{item.Id} is a {forge.Kind} and the micro test says {byName}");
                    if (design.MicroFamily != byName) issues.Add($"{item.Id}: the forge says {design.MicroFamily} and the item {byName}");

                    if (smallBlade)
                    {
                        micro.Add($"{item.Id} ({(sword ? "sword, blade" : "axe, whole length")} {length} of {lengthRows} rows, {size:0.000}; its drawing spans rows {handleRows.Min()}-{handleRows.Max()})");

                        string path = Path.Combine(Paths.Items, item.Id + ".json");
                        if (File.Exists(path))
                        {
                            using var doc = JsonDocument.Parse(File.ReadAllText(path));
                            var shippedStats = doc.RootElement.GetProperty("stats");
                            // A file without pinnedStats pins nothing; a pinned stat, or one the
                            // file leaves out, is not compared. GetProperty throws if "stats"
                            // itself is absent.
                            var pinned = doc.RootElement.TryGetProperty("pinnedStats", out var pins)
                                ? pins.EnumerateArray().Select(p => p.GetString()).ToHashSet()
                                : [];
                            foreach (var (stat, expected) in new[] { ("Damage", design.ComputeDamage()), ("Durability", design.ComputeDurability()) })
                                if (!pinned.Contains(stat) && shippedStats.TryGetProperty(stat, out var recorded) && !Near(expected, (float)recorded.GetDouble(), 0.001f))
                                    issues.Add($"{item.Id}'s file says {stat} {recorded.GetDouble():0.###}, the design works out to {expected:0.###}");
                        }
                    }
                    else if (length > 0 && size < sizableOver)
                    {
                        // Strict less-than keeps the first weapon by Id when two share the
                        // smallest size.
                        sizableOver = size;
                        sizableNeg1 = $"{item.Id} ({(sword ? "sword, blade" : "axe, whole length")} {length} of {lengthRows} rows)";
                    }

                    break;
                }
                default:
                    // Any other weapon kind that the item test calls micro is flagged, since only
                    // swords and axes take part.
                    if (DualPairs.MicroFamily(item) != BladeFamily.None)
                        issues.Add($"{item.Id} ({forge.Kind}) is a micro {DualPairs.MicroFamily(item)}: only swords and axes pair");
                    break;
            }
        }

        Console.WriteLine($"    {forgedChecked} forged swords and axes in content/items ({swordsChecked} swords, {axesChecked} axes); micro under the rule: {(micro.Count == 0 ? "none" : string.Join("; ", micro))}");
        // With no weapon over the line, the name prints empty and the size as double.MaxValue.
        Console.WriteLine($"    the nearest weapon over the line is {sizableNeg1} at {sizableOver:0.000} (the lines are {DualPairs.DaggerBladeFraction:0.00} for a sword's blade and {DualPairs.HatchetLengthFraction:0.00} for an axe's length)");

        // An empty or unreadable content set would otherwise report no issues and pass.
        if (forgedChecked == 0) issues.Add("no forged sword or axe in content/items to hold");

        return Report(issues);
    }
}
