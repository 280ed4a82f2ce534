/*
 * Self-tests in the PairDragSelfTest partial class that check the inventory dialogs, the hover
 * card and the forge's shape chip. Each test stages a bag (through Crowd) or a forge (through
 * ForgeRig). It then inspects the quads and words queued for drawing, or the answers of static
 * helpers such as ShapeChipText, ReadoutRows and TradeJobs.Read. Failure messages go into a list
 * that Report turns into the test's result. Each staging builds a fresh Crowd or ForgeRig so no
 * state carries between cases. The one global change, the combat tuning, is restored in a finally
 * block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;

namespace Belnozo.Core;

public static partial class PairDragSelfTest {
    private static bool B14BoxesAreOpaque()
    {
        var bad = new List<string>();
        // Quads whose U coordinate equals this value are treated below as solid fills, which keeps
        // glyph quads out of the checks.
        var solid = UiRenderer.CellU('\t');

        // Two boxes: the combine box (one dagger dragged onto another) and
        // the split box (a shift-click on the stack).
        var combine = new Crowd();
        // OpenCombine runs a frame and then drags the dragged dagger onto the target dagger.
        combine.OpenCombine();
        // When the box is missing, a staging message is recorded instead of checking fills, so a
        // broken setup is not mistaken for a transparent box.
        if (combine.Rig.Screen.CombineBox is null) bad.Add("the COMBINE box did not open - the staging is wrong");
        else AssertBoxesAreOpaque(bad, solid, "the COMBINE FOR DUAL WIELD box", combine.Rig,
            BoxAt(combine.Rig).Item1);

        // A second, separate Crowd is used so the combine box opened above cannot be on screen
        // during the split check.
        var split = new Crowd();
        split.Rig.Frame();
        // The true argument gives the shift-click that the comment above names as the way to open
        // the split box.
        split.Rig.Click(Centre(split.Rig, Crowd.StackSquare), true);
        // A frame after the click lets the screen act on it before SplitBoxUp is read.
        split.Rig.Frame();
        if (!split.Rig.Screen.SplitBoxUp) bad.Add("the SPLIT STACK box did not open - the staging is wrong");
        else AssertBoxesAreOpaque(bad, solid, "the SPLIT STACK box", split.Rig,
            InventoryScreen.SplitDialogBox(split.Rig.CanvasWidth, split.Rig.CanvasHeight));

        return Report(bad);
    }

    /// <summary>
    /// The box's own fill - a solid quad the size of the box (not the screen's dimmer) - in the
    /// dialog's panel colour, at full strength, so nothing drawn before it shows through.
    /// </summary>
    private static void AssertBoxesAreOpaque(List<string> bad, float solid, string what, BagRig rig, InventoryScreen.DialogRect box)
    {
        // A fill must reach each edge of the box within 1 px and be no more than 2 px wider or
        // taller than it, which excludes a screen-wide dimmer. For a box at X 100 with W 200, a
        // quad needs X at most 101, a right edge of at least 299 and a width of at most 202.
        var fills = rig.Ui.QueuedForChecks()
            .Where(q => q.U == solid && q.X <= box.X + 1f && q.Y <= box.Y + 1f
                        && q.X + q.W >= box.X + box.W - 1f && q.Y + q.H >= box.Y + box.H - 1f
                        && q.W <= box.W + 2f && q.H <= box.H + 2f)
            .ToList();
        // With no matching fill there is nothing to test for colour, so one message is recorded
        // and the method returns.
        if (fills.Count == 0)
        {
            bad.Add($"{what}: no fill covers its {box.W:0} x {box.H:0} box");
            return;
        }
        foreach (var q in fills)
        {
            // The alpha test allows 0.001 of float rounding. The colour test compares all four
            // channels with the panel colour, within a distance of 0.01.
            if (q.Colour.W < 0.999f)
                bad.Add($"{what}: its {q.W:0} x {q.H:0} fill is {q.Colour.W:0.00} opaque - the words under it show through");
            else if (Vector4.Distance(q.Colour, InventoryScreen.DialogFill) > 0.01f)
                bad.Add($"{what}: its fill is {q.Colour}, not the panel's {InventoryScreen.DialogFill}");
        }
    }

    /// <summary>
    /// Checks that the forge's first state chip, ShapeChipText, the readout's WEAPON TYPE row and,
    /// for some words, the bag's item card name the same weapon word across fixed shapes, a growing
    /// barrel and changed micro dial values.
    /// </summary>
    private static bool B15ForgeChipNamesTheBlade()
    {
        // The chip is the dim word written left of the size on the size's row.
        static string ChipOf(ForgeRig forge)
        {
            // The size chip is found as the single dim, scale-1 word reading "W X H".
            var words = forge.DrawWords();
            var size = $"{forge.Design.Width} X {forge.Design.Height}";
            var sizes = words
                .Where(w => w.Scale == 1 && w.Text == size && w.Colour == Widgets.Dim)
                .ToList();
            // If there is not exactly one size chip, a bracketed marker is returned that can never
            // equal an expected word, so the failure message reports the count.
            if (sizes.Count != 1) return $"<{sizes.Count} chips say {size}>";
            // Among dim words on the size's row (within 0.5 px of its Y) and left of it, the one
            // with the largest X, the nearest, is the chip.
            return words
                .Where(bh => bh.Scale == 1 && bh.Colour == Widgets.Dim
                    && MathF.Abs(bh.Y - sizes[0].Y) < 0.5f && bh.X < sizes[0].X)
                .OrderByDescending(cs => cs.X)
                .Select(cs => cs.Text).ToList() is { Count: > 0 } left
                ? left[0]
                : "<no chip left of the size>";
        }

        static ItemDefinition HammerOf(int rows)
        {
            // A hammer is the axe fixture of the same row count with its archetype changed to
            // Hammer.
            var d = MicroBladeFixture.Axe(rows);
            d.Archetype = Archetype.Hammer;
            return d;
        }

        // A musket whose barrel is `barrelColumns` long: wood from the core
        // column across the handle, rows 0 to 3, then iron along row 3.
        static ItemDefinition GunOf(int barrelColumns)
        {
            var d = new ForgeDesign(ForgeWeaponKind.Musket);
            // The barrel starts at the first column past the handle, which is a quarter of the
            // grid width after integer division.
            int handle = d.Width / 4;
            // The handle columns run from the core column down to 0, then from just right of the
            // core up to handle - 1.
            var hold = new System.Collections.Generic.List<int> { d.CoreColumn };
            for (int x = d.CoreColumn - 1; x >= 0; x--) hold.Add(x);
            for (int x = d.CoreColumn + 1; x < handle; x++) hold.Add(x);
            // Only empty cells get wood, so cells already on the grid (such as the core) are left
            // as they are.
            foreach (int x in hold)
                for (int y = 0; y <= 3; y++)
                    if (d.At(x, y, ForgeLayer.Middle) is null)
                        d.TryPlace(x, y, ForgeLayer.Middle, ForgeMaterial.Wood);
            // Iron goes along row 3 starting at column handle. A barrelColumns of 0 places
            // nothing, giving a gun with no barrel.
            for (int col = handle; col < handle + barrelColumns; col++)
                d.TryPlace(col, 3, ForgeLayer.Middle, ForgeMaterial.Iron);
            return d.ToItemDefinition();
        }

        var bad = new List<string>();

        // What goes on the forge, and the word the chip and the readout
        // must say for it.
        var forges = new (string What, ItemDefinition Item, string Chip)[]
        {
            ("the Gamemaker's wooden dagger (a 4-row blade)", MicroBladeFixture.SwordDesign(4, ForgeMaterial.Wood).ToItemDefinition(), "DAGGER"),
            ("a sword with a 1-row blade", MicroBladeFixture.SwordDesign(1).ToItemDefinition(), "DAGGER"),
            ("a sword with a 5-row blade (one over)", MicroBladeFixture.SwordDesign(5).ToItemDefinition(), "SWORD"),
            ("a sword with a 12-row blade", MicroBladeFixture.SwordDesign(12).ToItemDefinition(), "SWORD"),
            ("a sword with no blade yet", MicroBladeFixture.SwordDesign(0).ToItemDefinition(), "SWORD"),
            ("the micro axe (4 rows end to end)", MicroBladeFixture.AxeDesign(4).ToItemDefinition(), "HATCHET"),
            ("an axe 5 rows end to end (one over)", MicroBladeFixture.AxeDesign(5).ToItemDefinition(), "AXE"),
            ("a normal axe (a 12-row haft, a 6-row head)", MicroBladeFixture.HaftedAxeDesign(12, 6).ToItemDefinition(), "AXE"),
            ("a forged hammer 4 rows end to end", MicroBladeFixture.Hammer(), "MALLET"),
            ("a forged hammer 7 rows end to end", HammerOf(7), "HAMMER"),
            ("a spear", new ForgeDesign(ForgeWeaponKind.Spear).ToItemDefinition(), "SPEAR"),
            ("a bow", new ForgeDesign(ForgeWeaponKind.Bow).ToItemDefinition(), "BOW"),
            ("a firearm (the field musket: a barrel the whole zone long)", ForgeSeeds.FieldMusket().ToItemDefinition(), "MUSKET"),
            // A gun whose barrel is under half the zone is a pistol; at the
            // exact half it is a musket.
            ("a fresh musket grid (a core and no barrel yet)", new ForgeDesign(ForgeWeaponKind.Musket).ToItemDefinition(), "PISTOL"),
            ("a gun with a barrel 8 of 18 columns long (44 percent)", GunOf(8), "PISTOL"),
            ("a gun with a barrel 9 of 18 columns long (exactly half)", GunOf(9), "MUSKET"),
            ("a gun with a barrel 1 column long", GunOf(1), "PISTOL"),
            ("a gun with no barrel yet", GunOf(0), "PISTOL"),
            ("a gun with the barrel the whole zone (18 columns)", GunOf(18), "MUSKET"),
        };

        foreach (var (what, item, chip) in forges)
        {
            // The rig is disposed at the end of each pass, so every design is checked on its own
            // rig.
            using var forge = new ForgeRig(item);
            var got = ChipOf(forge);
            if (got != chip) bad.Add($"{what}: the first state chip says '{got}', not '{chip}'");
            // The helper is asked directly as well as through the drawn chip, so a mismatch shows
            // which of the two disagrees.
            if (ForgeScreen.ShapeChipText(forge.Design) != chip)
                bad.Add($"{what}: ShapeChipText says '{ForgeScreen.ShapeChipText(forge.Design)}', not '{chip}'");
            // The readout's WEAPON TYPE row says the same word as the chip.
            var weapon = ForgeScreen.ReadoutRows(forge.Design)
                .First(r => r.Label == "WEAPON TYPE").Value;
            if (weapon != chip) bad.Add($"{what}: the chip says {chip} and the readout's WEAPON TYPE {weapon}");
            // The bag's item card agrees too, for the words it can say.
            if (chip is "DAGGER" or "HATCHET" or "MALLET" or "PISTOL" or "MUSKET")
            {
                var bag = ItemCard.KindOf(item);
                if (bag != chip) bad.Add($"{what}: the chip says {chip} and the bag's card of what it makes {bag}");
            }
        }

        // Growing the barrel of one gun one column at a time, the chip and
        // the readout flip from PISTOL to MUSKET at half the zone.
        using (var growing = new ForgeRig(GunOf(7)))
        {
            // This is the rig's own design, so each TryPlace below changes what the next ChipOf
            // draws.
            var design = growing.Design;
            int handle = design.Width / 4;
            // The first pass checks GunOf(7) unchanged. Each later pass adds column handle + bc -
            // 1; for bc 8 that is handle + 7, just past the seven columns GunOf(7) laid.
            for (int bc = 7; bc <= 10; bc++)
            {
                // Each step after the first lays one more column along the
                // muzzle row.
                if (bc > 7 && !design.TryPlace(handle + bc - 1, 3,
                        ForgeLayer.Middle, ForgeMaterial.Iron))
                {
                    // The loop stops because every later count would be off by the missing column.
                    bad.Add($"the staging could not grow the barrel to {bc} columns");
                    break;
                }
                var after = ForgeScreen.ReadoutRows(design)
                    .First(r => r.Label == "WEAPON TYPE").Value;
                // The switch is at half of 18 columns: bc 8 gives 16 < 18 and PISTOL, bc 9 gives
                // 18 and MUSKET.
                var want = bc * 2 < 18 ? "PISTOL" : "MUSKET";
                var chipNow = ChipOf(growing);
                if (chipNow != want || after != want)
                    bad.Add($"a gun grown to a barrel of {bc} of 18 columns: the chip says " +
                        $"'{chipNow}' and the readout's WEAPON TYPE '{after}', both are '{want}'");
            }
        }

        // The dagger and hatchet line follows the tuning's micro dial.
        var was = CombatTuning.Current;
        // The saved tuning is swapped back in finally, so the tests after this one run with it
        // even if a case throws.
        try
        {
            foreach (var (what, blade24, frac, chip) in new (string What, ItemDefinition Item, float Frac, string Chip)[]
            {
                ("a sword with a 5-row blade", MicroBladeFixture.SwordDesign(5).ToItemDefinition(), 0.200f, "SWORD"),
                ("a sword with a 5-row blade", MicroBladeFixture.SwordDesign(5).ToItemDefinition(), 0.250f, "DAGGER"),
                ("the wooden dagger", MicroBladeFixture.SwordDesign(4, ForgeMaterial.Wood).ToItemDefinition(), 0.150f, "SWORD"),
                ("an axe 5 rows end to end", MicroBladeFixture.AxeDesign(5).ToItemDefinition(), 0.250f, "HATCHET"),
                ("an axe 5 rows end to end", MicroBladeFixture.AxeDesign(5).ToItemDefinition(), 0.200f, "AXE"),
                ("the micro axe", MicroBladeFixture.AxeDesign(4).ToItemDefinition(), 0.150f, "AXE"),
            })
            {
                // Both micro lines are set to the same fraction. The cases show the line moving:
                // the 5-row sword is SWORD at 0.200 and DAGGER at 0.250, and the wooden dagger
                // becomes SWORD at 0.150.
                CombatTuning.Swap(DaggerSetSelfTest.WithMicroLines(frac, frac));
                using var forge = new ForgeRig(blade24);
                var got = ChipOf(forge);
                if (got != chip)
                    bad.Add($"{what}, the dial at {frac:0.00}: the first state chip says '{got}', not '{chip}'");
            }
        }
        finally { CombatTuning.Swap(was); }

        // The chips must write words the font can draw.
        foreach (var word in new[] { "DAGGER", "HATCHET", "MALLET", "HAMMER", "SWORD", "AXE", "SPEAR", "BOW", "MUSKET", "PISTOL" })
            foreach (var ch in word)
                if (BitmapFont.IndexOf(ch) == BitmapFont.IndexOf(' '))
                    bad.Add($"the chip's word {word} asks the font for '{ch}', which it does not draw");

        // The font loop above counts a character as undrawable when its index equals the index of
        // a space.
        return Report(bad);
    }

    /// <summary>
    /// The job bench splits a piece the way the forge's own grid does, and
    /// no dagger-only handle split exists anywhere.
    /// </summary>
    private static bool B16JobBenchSplitsAsTheForgeDoes()
    {
        // A GUID in the folder name gives each run its own bench directory under the temp path.
        var results = new List<string>();
        var benchRoot = Path.Combine(Path.GetTempPath(),
            "belnozo_p16_jobs_" + Guid.NewGuid().ToString("N"));
        var bench = new AssetDatabase(benchRoot);

        // Swords of several sizes: each is split at the forge's sword grid
        // rows, and its blade zone is the sheath's.
        var sword = new ForgeDesign(ForgeWeaponKind.Sword);

        // The expected row split for swords comes from a stock sword grid, not from each item.
        int forgeRows = sword.HandleRows;
        foreach (var (what, item) in new (string What, ItemDefinition Item)[]
        {
            ("a dagger (a 4-row blade)", MicroBladeFixture.SwordDesign(4, ForgeMaterial.Wood).ToItemDefinition()),
            ("a 1-row blade", MicroBladeFixture.SwordDesign(1).ToItemDefinition()),
            ("a sword one row over the line", MicroBladeFixture.SwordDesign(5).ToItemDefinition()),
            ("a long sword", MicroBladeFixture.SwordDesign(12).ToItemDefinition()),
        })
        {
            var piece = ReadSplit(item, bench);
            if (piece is null) { results.Add($"{what}: the job bench read no pattern from it"); continue; }
            // A sword is split by rows only, so any non-zero HandleColumns is a failure.
            if (piece.HandleRows != forgeRows || piece.HandleColumns != 0)
                results.Add($"{what}: the job bench splits it at rows {piece.HandleRows} / columns " +
                    $"{piece.HandleColumns}, the forge's sword grid at {forgeRows} rows");
            // The bench's blade zone is the piece's height minus its handle rows, and it must
            // match the sheath rule's zone for swords.
            if (piece.SizeY - piece.HandleRows != Sheaths.BladeZoneRows(ForgeWeaponKind.Sword))
                results.Add($"{what}: the bench's blade zone is {piece.SizeY - piece.HandleRows} rows, " +
                    $"the micro rule measures a sword's blade over {Sheaths.BladeZoneRows(ForgeWeaponKind.Sword)}");
        }

        // Axes and hammers are split at the axe grid's handle column.
        var axe = new ForgeDesign(ForgeWeaponKind.Axe);
        foreach (var (what, item) in new (string What, ItemDefinition Item)[]
        {
            ("a hatchet (4 rows end to end)", MicroBladeFixture.AxeDesign(4).ToItemDefinition()),
            ("an axe one row over the line", MicroBladeFixture.AxeDesign(5).ToItemDefinition()),
            ("a long-hafted axe", MicroBladeFixture.HaftedAxeDesign(18, 2).ToItemDefinition()),
            ("a micro hammer", MicroBladeFixture.Hammer()),
        })
        {
            var piece = ReadSplit(item, bench);
            if (piece is null) { results.Add($"{what}: the job bench read no pattern from it"); continue; }
            // Axes and hammers are split by columns only, so HandleRows must be 0.
            if (piece.HandleColumns != axe.HandleColumns || piece.HandleRows != 0)
                results.Add($"{what}: the job bench splits it at rows {piece.HandleRows} / columns " +
                    $"{piece.HandleColumns}, the forge's axe grid at column {axe.HandleColumns}");
        }

        // A dagger-only handle split must not exist on any of these types.
        foreach (var type in new[] { typeof(ForgeDesign), typeof(DualPairs), typeof(Sheaths),
            typeof(JobPiece), typeof(TradeJobs), typeof(ForgeScreen) })
            foreach (var name in new[] { "IsDagger", "GripRows", "DaggerGripRows", "DaggerHandleRows" })
                if (type.GetMember(name, System.Reflection.BindingFlags.DeclaredOnly
                    | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic
                    | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static).Length > 0)
                    results.Add($"{type.Name}.{name} exists again: a dagger-only handle split the job bench does not follow");

        // Cleanup errors from IO or access are swallowed, so a directory that cannot be deleted
        // does not change the test's result.
        try { Directory.Delete(benchRoot, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        return Report(results);
    }

    /// <summary>A shaped piece's split, as the job bench reads it; null if the item is not one.</summary>
    static JobPiece? ReadSplit(ItemDefinition item, AssetDatabase assets)
        => TradeJobs.Read(item, assets, JobTrade.Weaponsmith);

    /// <summary>
    /// Every large fill the hover card draws is fully opaque, so the words
    /// under it do not show through.
    /// </summary>
    private static bool B17HoverCardIsOpaque()
    {
        var solid = UiRenderer.CellU('\t');
        // The card is drawn over a fresh Crowd whose target square is hovered.
        var crowd = new Crowd();
        crowd.Rig.Frame();
        var target = Centre(crowd.Rig, Crowd.TargetSquare);

        // Hover over the target for a few frames, then draw the card alone.
        for (int i = 0; i < 3; i++)
            crowd.Rig.Frame(target);
        // The queue length is taken before the card pass, so Skip(before) keeps only the quads
        // DrawHoverCard adds.
        int before = crowd.Rig.Ui.QueuedForChecks().Count;
        crowd.Rig.Screen.DrawHoverCard();
        // Fills of 8 px or less on a side are left out, so only the card's large fills are
        // checked.
        var card = crowd.Rig.Ui.QueuedForChecks().Skip(before).ToList()
            .Where(q => q.U == solid && q.W > 8f && q.H > 8f).ToList();
        // Fewer than two large fills means the card was not staged, and that is reported as a
        // FLOOR failure rather than passing with nothing checked.
        if (card.Count < 2)
            return Report(new List<string>
            {
                $"FLOOR: the hover pass drew {card.Count} filled rectangle(s) - the card and its piece's box did not show (the staging is wrong)"
            });
        var bad = new List<string>();
        foreach (var q in card)
            if (q.Colour.W < 0.999f)
                bad.Add($"a {q.W:0} x {q.H:0} fill of the hover card at ({q.X:0}, {q.Y:0}) is {q.Colour.W:0.00} opaque - the words under it show through");
        // The count is printed only when every fill passed.
        if (bad.Count == 0)
            Console.WriteLine($"    the hover card: {card.Count} fills, every one opaque");
        return Report(bad);
    }

    /// <summary>
    /// The HANDLE label sits at least 12 px off the row of state chips.
    /// </summary>
    private static bool B18HandleClearOfTheChips()
    {
        var bad = new List<string>();
        var shapes = new (string What, ItemDefinition Item)[]
        {
            ("the stock sword", new ForgeDesign(ForgeWeaponKind.Sword).ToItemDefinition()),
            ("the wooden dagger", MicroBladeFixture.Sword(ForgeMaterial.Wood)),
            ("a sword with a 12-row blade", MicroBladeFixture.Sword(12)),
        };

        foreach (var (what, item) in shapes)
        {
            using var forge = new ForgeRig(item);
            var words = forge.DrawWords();
            var design = forge.Design;
            // The size chip is found the same way ChipOf finds it: the single dim, scale-1 "W X H"
            // word.
            var size = $"{design.Width} X {design.Height}";
            var sizes = words
                .Where(w => w.Scale == 1 && w.Text == size && w.Colour == Widgets.Dim)
                .ToList();
            // The label is trimmed, so padding around HANDLE still matches.
            var handles = words.Where(w => w.Scale == 1 && w.Text.Trim() == "HANDLE").ToList();
            // Without exactly one size chip and one HANDLE label there is nothing to measure, so a
            // FLOOR message is recorded and that shape is skipped.
            if (sizes.Count != 1 || handles.Count != 1)
            {
                bad.Add($"FLOOR: {what}: {sizes.Count} size chip(s) and " +
                    $"{handles.Count} HANDLE label(s), one of each wanted");
                continue;
            }
            // Only the vertical gap is measured. For example, a label at y 140 against a chip row
            // at y 130 is 10 px apart and fails the 12 px rule.
            var apart = MathF.Abs(handles[0].Y - sizes[0].Y);
            if (apart < 12f)
                bad.Add($"{what}: the HANDLE label is written at y {handles[0].Y:0}, " +
                    $"{apart:0} px from the chips' row at y {sizes[0].Y:0} - on the chips, behind the first");
            else
                Console.WriteLine($"    {what}: HANDLE at ({handles[0].X:0}, {handles[0].Y:0}), {apart:0} px off the chips' row");
        }

        return Report(bad);
    }

    /// <summary>
    /// A bag staged with two loose daggers, bread, a helm, a stone stack and
    /// a ready pair, with a helm worn, recording what the screen asks for.
    /// </summary>
    private sealed class Crowd
    {
        /// <summary>
        /// These fields are filled by the screen event handlers wired in the constructor, so tests
        /// can read what the screen requested.
        /// </summary>
        public ItemDefinition? Ate;
        public ItemDefinition? Wore;
        public ItemDefinition? Dropped;
        public EquipSlot? TookOff;
        public bool DroppedCoin;

        /// <summary>
        /// Fixed inventory squares used with Place; tests find items on screen through these
        /// numbers.
        /// </summary>
        public const int TargetSquare = 7;
        public const int DraggedSquare = 3;
        public const int BreadSquare = 10;
        public const int HelmSquare = 11;
        public const int StackSquare = 14;
        public const int PairSquare = 15;

        /// <summary>
        /// The rig holds the player, the screen and the UI queue that every check reads.
        /// </summary>
        public BagRig Rig { get; } = new BagRig(null);

        public ItemDefinition Target = Dagger("target", "Target Dagger", ForgeMaterial.Wood);
        public ItemDefinition Dragged = Dagger("dragged", "Dragged Dagger", ForgeMaterial.Wood);
        public ItemDefinition Bread = new ItemDefinition
        {
            Id = "bread",
            Name = "Bread",
            Category = ItemCategory.Food,
            Food = new FoodBlueprint { Raw = false, Heals = 20f, EatSeconds = 2f },
        };
        public ItemDefinition Helm = ItemDefinition.NewArmour(EquipSlot.Head);
        public ItemDefinition Stack = ItemDefinition.NewMaterial(ForgeMaterial.Stone);
        /// <summary>
        /// A ready pair built by DualPairs.Make from two wooden daggers, placed on PairSquare.
        /// </summary>
        public ItemDefinition OtherPair = DualPairs.Make(
            Dagger("oa", "Other Right", ForgeMaterial.Wood),
            Dagger("ob", "Other Left", ForgeMaterial.Wood));

        public Crowd()
        {
            var player = Rig.Player;
            // The bag's helm is given an id different from the worn helm's "helm_worn", so the two
            // can be told apart.
            Helm.Id = "helm_in_bag";
            // A count of 14 makes the stone a stack that the split box can act on.
            Stack.Count = 14;
            player.Inventory.Place(TargetSquare, Target);
            player.Inventory.Place(DraggedSquare, Dragged);
            player.Inventory.Place(BreadSquare, Bread);
            player.Inventory.Place(HelmSquare, Helm);
            player.Inventory.Place(StackSquare, Stack);
            player.Inventory.Place(PairSquare, OtherPair);

            var worn = ItemDefinition.NewArmour(EquipSlot.Head);
            worn.Id = "helm_worn";
            // The worn helm goes into the bag first, then is equipped from there. Staging fails
            // loudly if the equip is refused.
            player.Inventory.TryAdd(worn);
            if (!player.EquipFromInventory(worn))
                throw new InvalidOperationException("the staging could not put a helm on the player");

            // Each handler only stores what the screen asked for, so a test can check the request
            // after a click or drag.
            Rig.Screen.EatRequested += item => Ate = item;
            Rig.Screen.EquipRequested += item => Wore = item;
            Rig.Screen.UnequipRequested += slot => TookOff = slot;
            Rig.Screen.DropCoinRequested += () => DroppedCoin = true;
        }

        /// <summary>
        /// The point is offset 40 px and 30 px from the first and sixth values of
        /// InventoryScreen.Measured.
        /// </summary>
        public Vector2 Purse
            => new Vector2(InventoryScreen.Measured.Item1 + 40f, InventoryScreen.Measured.Item6 + 30f);

        public void OpenCombine()
        {
            // One frame runs before the drag, as the split staging also runs a frame before its
            // click.
            Rig.Frame();
            DragAndDrop(Rig, DraggedSquare, TargetSquare);
        }
    }
}
