using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using Belnozo.Entities;
using Belnozo.Items;

namespace Belnozo.Core;

public static partial class DualPairSelfTest
{
    // ---------------- The M6 whole-length rule ----------------

    /// <summary>
    /// The whole length, not the blade, says where a weapon rides and
    /// whether it swings in two hands: past 0.70 of its grid it goes on
    /// the back and is two-handed, otherwise on the hip. Also checks that
    /// <c>Sheaths.SlotFor</c> still reads the whole length against the
    /// back fraction and that <c>SwingSets.cs</c> reads no blade measure.
    /// </summary>
    private static bool M6WholeLengthRulesUnchanged()
    {
        var bad = new List<string>();

        // One drawing: the whole length must measure it, and the slot and
        // the two-handed rule must both follow that same measure.
        void Holds(string what, ItemDefinition item, int rows, int gridRows)
        {
            // Integer form of rows / gridRows > 0.70, so no float rounding sits at the edge: 20 of
            // 28 gives 200 > 196 and is wide, while 17 of 24 gives 170 > 168 and 16 of 24 gives
            // 160, not wide.
            bool wide = rows * 10 > 7 * gridRows;
            SheathSlot slot = Sheaths.SlotFor(item);
            SwingSet swing = SwingSets.Of(item);
            // The whole length must equal rows over grid rows to within 1e-6; the slot and swing
            // checks below only mean something if this measure holds.
            if (!Near(Sheaths.LengthFraction(item), (float)rows / gridRows, 1e-6f))
            {
                bad.Add($"{what}: the whole length is {Sheaths.LengthFraction(item):0.#####}, not "
                        + $"{rows}/{gridRows}");
            }
            // A wide drawing must ride the back and a narrow one the hip, judged by the same
            // integer test as the two-handed check.
            if (slot != (wide ? SheathSlot.Back : SheathSlot.Hip))
            {
                bad.Add($"{what} ({rows} of {gridRows} rows) rides the {slot}, not the "
                        + $"{(wide ? "back" : "hip")}");
            }
            // The two-handed rule must follow the whole length exactly, so a long haft with a tiny
            // head still swings in two hands.
            if (SwingSets.TwoHanded(swing) != wide)
            {
                bad.Add($"{what} ({rows} of {gridRows} rows) swings {swing}: two-handed is "
                        + $"{SwingSets.TwoHanded(swing)}, the whole length says {wide}");
            }
        }

        // A sword's whole length is 6 rows of handle plus its blade, on a 28-row grid. Blades of
        // 14 and 17 rows give 20 and 23 of 28, which are past the line, while 13 gives 19 of 28,
        // which is under it; 0 and 22 test the two ends.
        foreach (int height in new[] { 0, 1, 4, 5, 12, 13, 14, 17, 22 })
        {
            Holds($"a sword with a {height}-row blade", MicroBladeFixture.Sword(height, ForgeMaterial.Iron),
                  6 + height, 28);
        }
        // An axe is measured by its haft alone on a 24-row grid, whatever the head. Hafts of 16,
        // 17 and 18 rows straddle the line: 16 and 17 are under it, and 18 is past it.
        foreach ((int haft, int head) in new[] { (4, 3), (12, 6), (16, 2), (17, 2), (18, 2), (24, 2) })
        {
            Holds($"an axe with a {haft}-row haft and a {head}-row head",
                  MicroBladeFixture.HaftedAxe(haft, head, ForgeMaterial.Iron), haft, 24);
        }
        Holds("the micro axe fixture", MicroBladeFixture.Axe(ForgeMaterial.Iron),
              4, 24);
        Holds("the 5-row axe fixture", MicroBladeFixture.Axe(5, ForgeMaterial.Iron),
              5, 24);

        var microSword = MicroBladeFixture.Sword(ForgeMaterial.Wood);
        // An 18-row haft with a 2-head is 18 of 24, past 0.70, so it must ride the back in two
        // hands.
        var microAxe = MicroBladeFixture.HaftedAxe(18, 2, ForgeMaterial.Iron);
        // The wooden dagger: a 4-of-22 blade in a 10-of-28 whole length.
        if (!Near(Sheaths.BladeFraction(microSword), 4f / 22f, 1e-6f)
            || !Near(Sheaths.LengthFraction(microSword), 10f / 28f, 1e-6f))
        {
            bad.Add($"the wooden dagger measures blade {Sheaths.BladeFraction(microSword):0.#####} / whole "
                    + $"{Sheaths.LengthFraction(microSword):0.#####}, not 4/22 and 10/28");
        }
        // Blade measure and whole length are checked apart here, so a dagger cannot pass by having
        // the two swapped.
        if (Sheaths.SlotFor(microAxe) != SheathSlot.Back
            || !SwingSets.TwoHanded(SwingSets.Of(microAxe)))
        {
            bad.Add("the long-hafted axe is not carried on the back in two hands");
        }
        // A small head does not make an axe micro when its haft is long, so it must never pair.
        if (DualPairs.MicroFamily(microAxe) != BladeFamily.None)
        {
            bad.Add("the long-hafted axe is micro: a tall handle with a small head would be held with two hands");
        }

        // The source itself: `SlotFor` reads the whole length against the
        // back fraction and not BladeFraction; `SwingSets.cs` reads no
        // blade measure at all.
        string source = SourceRoot();
        string sheathSource = Code(Path.Combine(source, "Items", "Sheaths.cs"));
        string swingSource = Code(Path.Combine(source, "Entities", "SwingSets.cs"));
        // Lazy match from the SlotFor signature to the first semicolon, which is expected to be
        // its expression body; a change to that body's shape shows up as the text reported below.
        string slotReport = System.Text.RegularExpressions.Regex.Match(
            sheathSource,
            @"SlotFor\(ItemDefinition\? item\).*?;",
            System.Text.RegularExpressions.RegexOptions.Singleline).Value;
        // This is a plain text match on the source. Renaming or reformatting the comparison fails
        // it even when the behaviour stays the same.
        if (!slotReport.Contains("LengthFraction(item) > BackFraction"))
        {
            bad.Add("Sheaths.SlotFor no longer reads the whole length against the back fraction: "
                    + slotReport.Trim());
        }
        if (slotReport.Contains("BladeFraction"))
        {
            bad.Add("Sheaths.SlotFor reads the blade measure");
        }
        // Both names are checked, so a blade-span measure cannot slip into the swing rule under
        // another name.
        if (swingSource.Contains("BladeFraction") || swingSource.Contains("BladeSpanFraction"))
        {
            bad.Add("SwingSets.cs reads the blade measure: the one-hand / two-hand rule is "
                    + "the whole drawing's");
        }
        // The constant's current value:
        if (!Near(Sheaths.BackFraction, 0.70f, 0.0001f))
        {
            bad.Add($"the back fraction is {Sheaths.BackFraction}, not 0.70");
        }
        return Report(bad);
    }

    /// <summary>
    /// The save round trip: every shipped forged weapon reopens as the
    /// cells it was saved as (shifted by half the grid's width growth),
    /// and saving and reopening it twice more moves nothing. A sword saved
    /// on a narrower grid reopens centred, and a hand-placed sword design
    /// reopens cell for cell and stays all handle.</summary>
    private static bool M7SavedDesignsReopenIdentical()
    {
        var bad = new List<string>();

        var database = new ItemDatabase(Paths.Items, true);
        database.Load();
        int saved = 0;
        // Ordinal id order keeps the reports in the same order on every run and machine.
        foreach (ItemDefinition weapon in database.Weapons.OrderBy(i => i.Id, System.StringComparer.Ordinal))
        {
            // Weapons with no forge cells have no drawing to reopen and are not counted.
            if (weapon.Forge is not { Cells: { Count: > 0 } } payload)
            {
                continue;
            }
            saved++;

            // A file saved on a narrower grid reopens centred: its cells
            // move by half the width the grid grew.
            ForgeDesign reopened = new(payload.Kind, payload);
            // Half the width growth recentres an older narrower drawing. A 7-wide drawing on an
            // 11-wide grid moves 2 columns, and integer division rounds an odd growth down.
            int shift = (reopened.Width - payload.Width) / 2;
            HashSet<(int X, int Y, ForgeLayer Layer, ForgeMaterial Material)> saidCells =
                new(CellsOf(payload).Select(c => (c.x + shift, c.y, c.layer, c.material)));
            HashSet<(int X, int Y, ForgeLayer Layer, ForgeMaterial Material)> reopenedCells =
                new(reopened.FilledCells());
            var lost = saidCells.Where(c => !reopenedCells.Contains(c)).ToList();
            // Core cells the reopened design adds on its own are not a change.
            var added = reopenedCells.Where(c =>
                !saidCells.Contains(c)
                && reopened.At(c.X, c.Y, c.Layer) is not { IsCore: true }).ToList();
            if (lost.Count > 0 || added.Count > 0)
            {
                bad.Add($"{weapon.Id} ({payload.Kind}) did not reopen as the "
                        + $"cells it was saved as ({lost.Count} lost, {added.Count} added)");
            }
            // Save then reopen, twice: nothing may move again.
            ForgeDesign resaved = new(payload.Kind, reopened.ToBlueprint());
            ForgeDesign reselected = new(payload.Kind, resaved.ToBlueprint());
            HashSet<(int X, int Y, ForgeLayer Layer, ForgeMaterial Material)> again =
                new(reselected.FilledCells());
            if (!again.SetEquals(reopenedCells)
                || reselected.Width != reopened.Width
                || reselected.Height != reopened.Height)
            {
                bad.Add($"{weapon.Id}'s cells moved on a second or third reload: a "
                        + "saved design must never be re-shifted");
            }
        }
        System.Console.WriteLine(
            $"    {saved} shipped forged weapons reopened and reloaded identically");
        // An empty content folder would otherwise pass with nothing checked.
        if (saved == 0)
        {
            bad.Add("no forged weapon in content/items to reopen");
        }

        // A sword saved on a 7-wide grid: it reopens centred where the
        // current one is, and stays there on a second reopen.
        ForgeBlueprint d0 = MicroBladeFixture.Sword(ForgeMaterial.Wood).Forge!.Clone();
        // The same sword moved 2 columns left onto a 7-wide grid, which is what an 11-wide drawing
        // saved earlier at 7 wide looks like. Reopening should add the 2 back.
        ForgeBlueprint smaller = new()
        {
            Kind = d0.Kind, Width = 7, Height = 28,
            Cells = d0.Cells!.Select(c => new ForgeCellData
            {
                X = c.X - 2, Y = c.Y, Layer = c.Layer, Material = c.Material,
            }).ToList(),
        };
        ForgeDesign reopenedNarrow = new(smaller.Kind, smaller);
        // The second reopen starts from the first reopen's blueprint, which is already at the
        // current width, so no further shift may apply.
        ForgeDesign reverified = new(smaller.Kind, reopenedNarrow.ToBlueprint());
        if (!CellsOf(reopenedNarrow.ToBlueprint()).SetEquals(CellsOf(d0)))
        {
            bad.Add("a sword saved on a 7-wide grid did not reopen centred where the 11-wide one is");
        }
        if (!CellsOf(reverified.ToBlueprint()).SetEquals(CellsOf(d0)))
        {
            bad.Add("a sword saved on a 7-wide grid moved again on its second reopen");
        }

        // A sword drawn by hand around its core column at the current
        // width reopens where it was saved.
        ForgeDesign throwing = new(ForgeWeaponKind.Sword);
        // Cells are placed relative to the core column, so the drawing is valid whatever the
        // current width is.
        int throwingCore = throwing.CoreColumn;
        throwing.TryPlace(throwingCore - 1, 2, ForgeLayer.Middle,
            ForgeMaterial.Iron);
        throwing.TryPlace(throwingCore + 1, 2, ForgeLayer.Middle,
            ForgeMaterial.Iron);
        throwing.TryPlace(throwingCore - 1, 3, ForgeLayer.Middle,
            ForgeMaterial.Iron);
        throwing.TryPlace(throwingCore, 4, ForgeLayer.Middle,
            ForgeMaterial.Iron);
        ForgeDesign d0Back = new(ForgeWeaponKind.Sword, throwing.ToBlueprint());
        HashSet<(int X, int Y, ForgeLayer Layer, ForgeMaterial Material)> throwingSaid =
            new(throwing.FilledCells());
        if (!new HashSet<(int X, int Y, ForgeLayer Layer, ForgeMaterial Material)>(
                d0Back.FilledCells()).SetEquals(throwingSaid))
        {
            bad.Add("a five-row sword drawn under the dagger split did not reopen cell for cell");
        }
        // And the reopened design is all handle.
        if (d0Back.ComputeDamage() != 0f
            || d0Back.FilledCells().Any(c => !d0Back.IsHandleCell(c.X, c.Y)))
        {
            bad.Add("a five-row sword is not all handle (damage 0) under the sword's six-row band");
        }

        return Report(bad);
    }

    /// <summary>
    /// Which two items may be dropped on each other to make a dual pair:
    /// two micro swords, or two of the micro axe and hammer, never across
    /// those families, never a pair, a quest item, a stackable item, an
    /// item with itself, a longer weapon or a stock weapon other than the
    /// dagger.</summary>
    private static bool P2CanPair()
    {
        var bad = new List<string>();
        void Expect(string what, bool got, bool wanted)
        {
            if (got != wanted)
            {
                bad.Add($"{what}: CanPair said {got}, not {wanted}");
            }
        }

        var ironSword = MicroSword("iron_dagger", "Iron Dagger", ForgeMaterial.Iron);
        var woodSword = MicroSword("wood_dagger", "Wood Dagger");
        var ironSword2 = MicroSword("iron_dagger", "Iron Dagger", ForgeMaterial.Iron);
        // Both drop orders are checked, since CanPair takes the target and the dragged item in
        // separate places.
        Expect("a micro sword dropped on another micro sword", DualPairs.CanPair(woodSword, ironSword), true);
        Expect("the other way round", DualPairs.CanPair(ironSword, woodSword), true);
        // Equal content in two separate objects may pair; only the very same object is refused
        // further down.
        Expect("two identical micro swords (two objects)", DualPairs.CanPair(ironSword, ironSword2), true);
        Expect("a micro axe on a micro axe", DualPairs.CanPair(
            MicroAxe("a1", "Axe One"),
            MicroAxe("a2", "Axe Two", ForgeMaterial.Iron)), true);
        // Axe and hammer count as one family, so they pair in either order.
        Expect("a micro hammer on a micro axe", DualPairs.CanPair(
            MicroBladeFixture.Hammer(ForgeMaterial.Iron), MicroBladeFixture.Axe(ForgeMaterial.Iron)), true);
        Expect("a micro axe on a micro hammer", DualPairs.CanPair(
            MicroBladeFixture.Axe(ForgeMaterial.Iron), MicroBladeFixture.Hammer(ForgeMaterial.Iron)), true);
        Expect("a stock Dagger on a micro sword (a stock dagger is a micro sword by archetype)", DualPairs.CanPair(
            ItemDefinition.NewWeapon(Archetype.Dagger), woodSword), true);
        // What never pairs.
        Expect("a micro sword on a micro axe", DualPairs.CanPair(
            MicroAxe("a1", "Axe One"), woodSword), false);
        Expect("a micro axe on a micro sword", DualPairs.CanPair(
            woodSword, MicroAxe("a1", "Axe One")), false);
        Expect("a micro hammer on a micro sword", DualPairs.CanPair(
            woodSword, MicroBladeFixture.Hammer(ForgeMaterial.Iron)), false);
        var aPair = DualPairs.Make(MicroSword("p1", "P One"),
                                   MicroSword("p2", "P Two"));
        Expect("a pair onto a micro sword", DualPairs.CanPair(woodSword, aPair), false);
        Expect("a micro sword onto a pair", DualPairs.CanPair(aPair, woodSword), false);
        Expect("a pair onto a pair", DualPairs.CanPair(
            aPair, DualPairs.Make(MicroSword("p3", "P Three"),
                                  MicroSword("p4", "P Four"))), false);
        // The same object on both sides is refused even though it is a valid micro sword.
        Expect("a blade onto itself", DualPairs.CanPair(woodSword, woodSword), false);
        Expect("nothing onto a blade", DualPairs.CanPair(woodSword, null), false);
        Expect("a blade onto nothing", DualPairs.CanPair(null, woodSword), false);
        var questSword = MicroSword("quest_dagger", "Quest Dagger");
        questSword.Quest = true;
        Expect("a quest blade as the target", DualPairs.CanPair(questSword, woodSword), false);
        Expect("a quest blade as the dragged one", DualPairs.CanPair(woodSword, questSword), false);
        var stackSword = MicroSword("stack_dagger", "Stack Dagger");
        // Any item that can stack is refused, even with one in hand.
        stackSword.MaxStack = 5;
        Expect("a stackable blade as the target", DualPairs.CanPair(stackSword, woodSword), false);
        Expect("a stackable blade as the dragged one", DualPairs.CanPair(woodSword, stackSword), false);
        // Longer blades do not pair with the micro sword, nor with each other.
        Expect("a sword with a 6-row blade onto a micro sword", DualPairs.CanPair(
            woodSword, MicroBladeFixture.Sword(6, ForgeMaterial.Iron)), false);
        Expect("a micro sword onto a sword with a 6-row blade", DualPairs.CanPair(
            MicroBladeFixture.Sword(6, ForgeMaterial.Iron), woodSword), false);
        Expect("two swords with 6-row blades", DualPairs.CanPair(
            MicroBladeFixture.Sword(6, ForgeMaterial.Iron),
            MicroBladeFixture.Sword(6, ForgeMaterial.Iron)), false);
        // A 5-row blade is already too long, so the micro limit sits below 5 rows.
        Expect("a sword with a 5-row blade onto a micro sword", DualPairs.CanPair(
            woodSword, MicroBladeFixture.Sword(5, ForgeMaterial.Iron)), false);
        // Nor do larger axes pair with the micro axe.
        Expect("a 5-row axe onto a micro axe", DualPairs.CanPair(
            MicroBladeFixture.Axe(ForgeMaterial.Iron), MicroBladeFixture.Axe(5, ForgeMaterial.Iron)), false);
        Expect("a long-hafted axe with a small head onto a micro axe", DualPairs.CanPair(
            MicroBladeFixture.Axe(ForgeMaterial.Iron), MicroBladeFixture.HaftedAxe(18, 2, ForgeMaterial.Iron)), false);
        Expect("a short-hafted axe with a full-sized head onto a micro axe", DualPairs.CanPair(
            MicroBladeFixture.Axe(ForgeMaterial.Iron), MicroBladeFixture.Axe(10, ForgeMaterial.Iron)), false);
        Expect("a meal onto a micro sword", DualPairs.CanPair(woodSword,
            new ItemDefinition { Id = "meal", Category = ItemCategory.Food }), false);
        // Stock weapons other than the dagger never pair.
        Expect("a spear onto a spear", DualPairs.CanPair(
            ItemDefinition.NewWeapon(Archetype.Spear), ItemDefinition.NewWeapon(Archetype.Spear)), false);
        Expect("a stock sword onto a stock sword", DualPairs.CanPair(
            ItemDefinition.NewWeapon(Archetype.Sword), ItemDefinition.NewWeapon(Archetype.Sword)), false);
        return Report(bad);
    }

    // ----------------- fixtures -----------------

    /// <summary>
    /// The item serialized the way a save serializes it, so every
    /// property and field is in the comparison.</summary>
    private static string Snapshot(ItemDefinition item) => JsonSerializer.Serialize(item, Json);

    /// <summary>
    /// A micro sword of this material with its own id and name.</summary>
    private static ItemDefinition MicroSword(string id, string name,
        ForgeMaterial material = ForgeMaterial.Wood)
    {
        var item = MicroBladeFixture.Sword(material);
        item.Id = id;
        item.Name = name;
        return item;
    }

    /// <summary>
    /// A micro axe of this material with its own id and name.</summary>
    private static ItemDefinition MicroAxe(string id, string name,
        ForgeMaterial material = ForgeMaterial.Wood)
    {
        var item = MicroBladeFixture.Axe(material);
        item.Id = id;
        item.Name = name;
        return item;
    }

    /// <summary>A player standing at (0, 64, 0), with the list of what it drops.</summary>
    private static (Player Player, List<ItemDefinition> Dropped) Wearer()
    {
        var player = new Player { Position = new Vector3(0f, 64f, 0f) };
        var dropped = new List<ItemDefinition>();
        // Items the player grounds are gathered in this list, so tests can see what was dropped.
        player.Ground = dropped.Add;
        return (player, dropped);
    }

    /// <summary>
    /// The inventory index of this hotbar square.</summary>
    private static int Cell(int barCell) => Inventory.ReserveIndex(barCell);

    /// <summary>Puts a blade in the bar and brings it to the hand.</summary>
    /// <param name="player">the wearer being set up.</param>
    /// <param name="barCell">the bar cell the blade idles on.</param>
    /// <param name="blade">the blade to hold.</param>
    private static void Hold(Player player, int barCell, ItemDefinition blade)
    {
        player.Inventory.Place(Cell(barCell), blade);
        player.UseHotbarSlot(barCell);
    }

    /// <summary>Where each of these items is kept, and what the hand holds,
    /// wields and highlights, as one line.</summary>
    private static string Layout(Player player, params ItemDefinition?[] things) =>
        string.Join(" | ", things.Select(t => t == null ? "-"
            : t.Name + "@[" + string.Join(",", player.HomesOf(t)) + "]"))
        + $" | hand {player.Equipment.MainHand?.Name ?? "-"}"
        + $" | wielded {player.Wielded?.Name ?? "-"}"
        + $" | highlight {player.Hotbar.SelectedIndex}";

    /// <summary>Fills the named bag squares with single stone fillers.</summary>
    private static void FillBag(Player player, string tag, params int[] squares)
    {
        foreach (int sq in squares)
        {
            var filler = ItemDefinition.NewMaterial(ForgeMaterial.Stone);
            filler.Id = $"{tag}_{sq}";
            // A stack of one keeps each filler in its own square, since a stack could otherwise
            // fill more.
            filler.MaxStack = 1;
            filler.Count = 1;
            // A square that refuses the filler throws at once, so a test never runs on a bag that
            // isn't full.
            if (!player.Inventory.Place(sq, filler))
            {
                throw new InvalidOperationException($"square {sq} would not take a filler");
            }
        }
    }

    private static string TempFile(string stem) =>
        Path.Combine(Path.GetTempPath(), $"belnozo_{stem}_{Guid.NewGuid():N}.json");

    /// <summary>The stat a micro sword of this material has.</summary>
    private static float Drawn(ForgeMaterial material, StatKind kind) =>
        MicroSword("probe", "Probe", material).Stat(kind);

    /// <summary>
    /// The harmonic mean of two values, each floored at 0.2.
    /// </summary>
    private static float Harmonic(float a, float b) =>
        2f / (1f / MathF.Max(0.2f, a)
              + 1f / MathF.Max(0.2f, b));
}
