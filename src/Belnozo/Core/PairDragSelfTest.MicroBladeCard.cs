/*
 * Checks that the weapon kind on an item's card agrees with the forge screen's readout, and that
 * the dual-wield hint appears only on weapons that can pair. Item definitions and forge designs
 * are built from fixtures and checked in turn: the card's kind, the card's lines, the bag's hover
 * card, the forge readout's WEAPON TYPE line across a sweep of designs, a drawn forge screen, and
 * weapons reopened through ForgeRig. Every check adds its message to one shared failure list, and
 * the list is handed to Report at the end. Only the premise check near the end skips the remaining
 * checks for its entry; no other check stops the later ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>
/// The card on a dagger, a hatchet or a mallet opens with the weapon's own kind and ends with the dual-wield hint,
/// and the forge's readout names the weapon exactly as the card does, whatever the blade's or head's height.
///
/// The forge screen is drawn the way the game draws it and read back with <see cref="PhysicsSelfTest.ReadBack"/>.
/// </summary>
public static partial class PairDragSelfTest
{
    private static bool B11MicroBladeSaysItPairs()
    {
        // Every check below appends here instead of returning early, so one run reports all
        // mismatches together.
        var failures = new List<string>();
        var rightDagger = Dagger("dagger", "Wooden Dagger", ForgeMaterial.Wood);
        var rightHatchet = Hatchet("hatchet", "Wooden Hatchet", ForgeMaterial.Wood);
        var mallet = Hatchet("mallet", "Wooden Mallet", ForgeMaterial.Wood);
        // The mallet keeps the hatchet's drawing and changes only its archetype, so the expected
        // MALLET comes from the archetype alone.
        mallet.Archetype = Archetype.Hammer;
        var rightBlade = ItemDefinition.NewWeapon(Archetype.Dagger);
        // The same fixtures at this size are expected to read SWORD and AXE rather than DAGGER and
        // HATCHET, which marks the edge of the pairable range.
        var hatchetBlade = MicroBladeFixture.Sword(5, ForgeMaterial.Wood);
        var axeBlade = MicroBladeFixture.Axe(5, ForgeMaterial.Wood);

        // the kind on the card follows the drawing's proportions
        foreach (var item in new (ItemDefinition Definition, string Was)[] { (rightDagger, "DAGGER"), (rightHatchet, "HATCHET"), (mallet, "MALLET"), (rightBlade, "DAGGER"),
            (hatchetBlade, "SWORD"), (axeBlade, "AXE") })
        {
            // The failure message prints the blade and whole-length fractions, so a wrong kind can
            // be traced to the proportions that produced it.
            var kind = ItemCard.KindOf(item.Definition);
            if (kind != item.Was)
                failures.Add($"{item.Definition.Name} (blade {Sheaths.BladeFraction(item.Definition):0.000}, whole {Sheaths.LengthFraction(item.Definition):0.000} of its grid) is a " +
                    $"{kind} on its card, not a {item.Was}");
        }

        // a pairable weapon's card opens with its kind and ends with the hint, dimmed, said once
        foreach (var item in new (ItemDefinition Definition, string Was)[] { (rightDagger, "DAGGER"), (rightHatchet, "HATCHET"), (mallet, "MALLET"), (rightBlade, "DAGGER") })
        {
            // Each card line is a pair of text and colour; the checks below compare Item1 to the
            // text and Item2 to the colour.
            var says = ItemCard.Lines(item.Definition);
            var hint = PairHintFor(item.Was);
            // The Count == 0 test comes first so an empty card is reported rather than indexing
            // past the end.
            if (says.Count == 0 || says[says.Count - 1].Item1 != hint || says[says.Count - 1].Item2 != Widgets.Dim)
                failures.Add($"the card of {item.Definition.Name} does not end with '{hint}' in the dim colour (it ends '{(says.Count == 0 ? "" : says[says.Count - 1].Item1)}')");
            if (says.Count == 0 || says[0].Item1 != item.Was)
                failures.Add("the card of " + item.Definition.Name + " does not start with its kind " + item.Was);
            // Counting the lines that contain DUAL WIELD catches the hint being repeated elsewhere
            // on the card, not only its absence.
            if (says.Count(line => line.Item1.Contains("DUAL WIELD")) != 1)
                failures.Add($"the card of {item.Definition.Name} says DUAL WIELD {says.Count(line => line.Item1.Contains("DUAL WIELD"))} times, not once");
            // Any non-space letter whose font index equals the space's index is treated as a glyph
            // the font cannot draw.
            foreach (var letter in hint)
                if (BitmapFont.IndexOf(letter) == BitmapFont.IndexOf(' ') && letter != ' ')
                    failures.Add($"the hint asks the font for '{letter}', which it does not draw");
        }

        // A quest item, a stack of five, an item already made into a pair, two larger fixtures, a
        // sword, a spear and food form the list that must never show a pairing line.
        var quest = Dagger("quest", "Quest Dagger", ForgeMaterial.Wood);
        quest.Quest = true;
        var stacked = Dagger("stack", "Stacked Dagger", ForgeMaterial.Wood);
        stacked.MaxStack = 5;
        var pair = DualPairs.Make(Dagger("pr", "Pair Right", ForgeMaterial.Wood), Dagger("pl", "Pair Left", ForgeMaterial.Wood));
        var bread = new ItemDefinition { Id = "bread", Name = "Bread", Category = ItemCategory.Food, Food = new FoodBlueprint { Raw = false, Heals = 20, EatSeconds = 2 } };
        foreach (var item in new[] { hatchetBlade, axeBlade, quest, stacked, pair, ItemDefinition.NewWeapon(Archetype.Sword), ItemDefinition.NewWeapon(Archetype.Spear), bread })
        {
            // the card names no pairing for a weapon that cannot be paired
            var applyLine = ItemCard.Lines(item).FirstOrDefault(line => line.Item1.Contains("DUAL WIELD"));
            // FirstOrDefault on a tuple returns the default tuple, so a null Item1 means no line
            // mentioned DUAL WIELD.
            if (applyLine.Item1 != null)
                failures.Add($"the card of {item.Name} ({ItemCard.KindOf(item)}) says '{applyLine.Item1}', though it cannot be paired");
        }

        // The dagger goes into slot 9. A first frame runs with no pointer position before the
        // second frame hovers that slot's centre, and only then is the hover card drawn and
        // searched for the hint.
        var rig = new BagRig(null);
        rig.Player.Inventory.Place(9, rightDagger);
        rig.Frame(null);
        rig.Frame(Centre(rig, 9));
        rig.Screen.DrawHoverCard();
        if (!Said(rig, PairHintFor("DAGGER")))
            failures.Add("the bag's hover card over a single dagger does not say how to pair it");

        // the forge's own readout names the weapon the way the card does
        foreach (var item in new[] { (MicroBladeFixture.SwordDesign(4, ForgeMaterial.Iron), "DAGGER"),
            (MicroBladeFixture.AxeDesign(4, ForgeMaterial.Iron), "HATCHET"), (MicroBladeFixture.SwordDesign(5, ForgeMaterial.Iron), "SWORD"),
            (MicroBladeFixture.AxeDesign(5, ForgeMaterial.Iron), "AXE"),
            (MicroBladeFixture.HaftedAxeDesign(18, 2, ForgeMaterial.Iron), "AXE"),
            (MicroBladeFixture.AxeDesign(10, ForgeMaterial.Iron), "AXE") })
        {
            // Each case needs the exact line "WEAPON TYPE X". The 4-row designs read DAGGER and
            // HATCHET; the 5-row, hafted and 10-row axe designs read SWORD or AXE.
            var words = ForgeScreen.ReadoutLines(item.Item1);
            if (!words.Contains($"WEAPON TYPE {item.Item2}"))
                failures.Add($"the forge's readout for a {item.Item1.Kind} measuring {item.Item1.MicroRows} of {item.Item1.MicroZoneRows} rows does not say WEAPON TYPE {item.Item2}: {string.Join(" | ", words)}");
        }
        // Spear, bow and musket designs must have no readout line containing PAIR.
        foreach (var micro in new[] { ForgeWeaponKind.Spear, ForgeWeaponKind.Bow, ForgeWeaponKind.Musket })
            if (ForgeScreen.ReadoutLines(new ForgeDesign(micro)).Any(word => word.Contains("PAIR")))
                failures.Add($"the forge tells a {micro} smith about dual wield, which a {micro} never does");
        // The 4-row micro designs must also show no PAIR text in the raw readout, even though they
        // read DAGGER and HATCHET.
        foreach (var micro in new[] { MicroBladeFixture.SwordDesign(4, ForgeMaterial.Iron), MicroBladeFixture.AxeDesign(4, ForgeMaterial.Iron) })
            if (ForgeScreen.ReadoutLines(micro).Any(word => word.Contains("PAIR")))
                failures.Add($"the forge's HEIGHT row for a {micro.Kind} talks of dual wield: it counts the whole drawing, which is not what the rule measures");

        // The sweep builds sword heights 0 through 8, axe shafts 4 through 8 and nine hafted
        // blade-and-shaft pairs, 23 designs in all.
        var microWords = new List<ForgeDesign>();
        for (var rows = 0; rows <= 8; rows++) microWords.Add(MicroBladeFixture.SwordDesign(rows, ForgeMaterial.Wood));
        for (var shaft = 4; shaft <= 8; shaft++) microWords.Add(MicroBladeFixture.AxeDesign(shaft, ForgeMaterial.Wood));
        foreach (var blade in new[] { 4, 8, 17 })
            foreach (var shaft in new[] { 1, 2, 4 })
                microWords.Add(MicroBladeFixture.HaftedAxeDesign(blade, shaft, ForgeMaterial.Wood));
        foreach (var microWord in microWords)
        {
            // A missing WEAPON TYPE line becomes an empty string, so it is reported as a mismatch
            // instead of throwing on null.
            var word = ForgeScreen.ReadoutLines(microWord).FirstOrDefault(line => line.StartsWith("WEAPON TYPE ")) ?? "";
            var card = $"WEAPON TYPE {ItemCard.KindOf(microWord.ToItemDefinition())}";
            if (word != card) failures.Add($"a {microWord.Kind} measuring {microWord.MicroRows} of {microWord.MicroZoneRows} rows: the forge says '{word}', the bag's card '{card}'");
        }

        // the forge screen opened on an axe draws HATCHET only where the axe really is one
        foreach (var (item, drawsHatchet) in new[] { (MicroBladeFixture.Axe(ForgeMaterial.Iron), true), (MicroBladeFixture.Axe(5, ForgeMaterial.Iron), false),
            (MicroBladeFixture.HaftedAxe(18, 2, ForgeMaterial.Iron), false), (MicroBladeFixture.Axe(10, ForgeMaterial.Iron), false) })
        {
            // Each case gets its own temporary item database directory, named with a GUID so cases
            // cannot collide; the finally block deletes it and ignores an IOException.
            var casePath = Path.Combine(Path.GetTempPath(), "belnozo_pairdrag_forge_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(casePath);
            try
            {
                var uiRenderer = new UiRenderer();
                var ui = new Widgets(uiRenderer);
                var forgeScreen = new ForgeScreen(ui, new ItemDatabase(casePath, false));
                forgeScreen.EditDesign(item);
                const int screenWidth = 1920, screenHeight = 1080;
                // Two full frames are drawn, each opening with Begin and an off-screen pointer at
                // (-1, -1), and the text is read back only after the second one.
                for (var frame = 0; frame < 2; frame++)
                {
                    uiRenderer.Begin(screenWidth, screenHeight);
                    ui.BeginFrame(new Vector2(-1f, -1f));
                    forgeScreen.Draw(screenWidth, screenHeight);
                }
                var hatchets = PhysicsSelfTest.ReadBack(uiRenderer).Count(w => w.Text == "HATCHET");
                // Only the unsized micro axe must draw HATCHET at least twice, once by the grid
                // and once in the readout; the other axes must draw it zero times.
                if (drawsHatchet && hatchets < 2)
                    failures.Add($"the forge screen with {item.Name} open draws HATCHET {hatchets} time(s), not by the grid and in the readout");
                if (!drawsHatchet && hatchets != 0)
                    failures.Add($"the forge screen with {item.Name} open (not micro) draws HATCHET {hatchets} time(s)");
            }
            finally { try { Directory.Delete(casePath, true); } catch (IOException) { } }
        }

        // a weapon reopened at the forge takes the name its card gives it, not its archetype's
        var hammer = MicroBladeFixture.Axe(7, ForgeMaterial.Iron);
        // A 7-row axe given the hammer archetype is expected to read HAMMER, unlike the fixture
        // hammer, which reads MALLET.
        hammer.Archetype = Archetype.Hammer;
        hammer.Name = "7 Row Iron Hammer";
        var shortDagger = MicroBladeFixture.Sword(6, ForgeMaterial.Iron);
        shortDagger.Archetype = Archetype.Dagger;
        shortDagger.Name = "6 Row Blade Iron Dagger";
        var shortGreatsword = MicroBladeFixture.Sword(ForgeMaterial.Iron);
        // The greatsword and staff share the same short sword drawing, yet one is expected as
        // DAGGER and the other as STAFF, so the archetype decides for some archetypes and not for
        // others.
        shortGreatsword.Archetype = Archetype.Greatsword;
        shortGreatsword.Name = "Short Iron Greatsword";
        var shortStaff = MicroBladeFixture.Sword(ForgeMaterial.Iron);
        shortStaff.Archetype = Archetype.Staff;
        shortStaff.Name = "Short Iron Staff";
        foreach (var entry in new[] { (MicroBladeFixture.Hammer(ForgeMaterial.Iron), "MALLET"), (hammer, "HAMMER"),
                (shortDagger, "DAGGER"),
                (shortGreatsword, "DAGGER"),
                (shortStaff, "STAFF"),
                (MicroBladeFixture.Sword(ForgeMaterial.Wood), "DAGGER"),
                (MicroBladeFixture.Axe(ForgeMaterial.Iron), "HATCHET") })
        {
            var item = entry.Item1;
            var kind = entry.Item2;
            var bag = ItemCard.KindOf(item);
            // If the card itself disagrees with the expected kind, the forge checks for that entry
            // would be meaningless, so the entry is skipped after recording the failure.
            if (bag != kind) { failures.Add($"the premise is wrong: the bag's card calls {item.Name} a {bag}, not a {kind}"); continue; }

            // The rig is disposed at the end of each loop pass by the using declaration.
            using var forgeRig = new ForgeRig(item);
            var words = ForgeScreen.ReadoutLines(forgeRig.Design);
            // A null micro name becomes an empty family, which later marks a weapon that can never
            // pair.
            var family = DualPairs.MicroName(DualPairs.FamilyOf(item.Archetype), item.Archetype) ?? "";
            var rule = ItemCard.PairHint(item) != null;
            if (!words.Contains($"WEAPON TYPE {bag}"))
                failures.Add($"{item.Name} ({item.Archetype}) opened at the forge: the bag's card says {bag}, the forge '{words.FirstOrDefault(w => w.StartsWith("WEAPON TYPE ")) ?? "nothing"}'");
            if (words.Contains(bag + " - PAIRS FOR DUAL WIELD") != rule)
                failures.Add($"{item.Name} opened at the forge: the bag's card {(rule ? "says it pairs" : "says nothing of pairing")}, the forge {(rule ? "does not say" : "says")} '{bag} - PAIRS FOR DUAL WIELD': {string.Join(" | ", words)}");

            var drawn = forgeRig.Draw();
            // None of the other micro names (DAGGER, HATCHET, MALLET, excluding the card's own
            // kind) may appear in either the readout lines or the drawn text.
            foreach (var word in new[] { "DAGGER", "HATCHET", "MALLET" }.Where(w => w != bag))
            {
                if (words.Any(l => l.Contains(word))) failures.Add($"{item.Name} ({item.Archetype}) opened at the forge: the readout calls it {word}: {string.Join(" | ", words.Where(l => l.Contains(word)))}");
                if (drawn.Any(s => s.Contains(word))) failures.Add($"{item.Name} ({item.Archetype}) opened at the forge: the screen draws '{drawn.First(s => s.Contains(word))}'");
            }
            if (family.Length == 0 && words.Any(w => w.Contains("PAIR"))) failures.Add($"{item.Name} ({item.Archetype}) can never pair, and the forge tells its smith of the dual-wield rule");
            // A pairable weapon must have its kind drawn at least twice on screen, once by the
            // grid and once in the readout.
            if (rule && drawn.Count(s => s.Contains(bag)) < 2) failures.Add($"{item.Name} opened at the forge: the screen draws {bag} {drawn.Count(s => s.Contains(bag))} time(s), not by the grid and in the readout");
        }
        // Report turns the accumulated list into the test's boolean result.
        return Report(failures);
    }
}
