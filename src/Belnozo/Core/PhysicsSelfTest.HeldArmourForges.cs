/*
 * Runs headless self-checks in four groups: held armour and hotbar switching, the weapon forge and
 * loot, the layered armour forge with its neighbouring avatar, villager and view-distance checks,
 * and on-foot swimming. Each group adds the integer result of Check for every named check to a
 * running count, prints a one-line summary and returns that count. Checks build their own fresh
 * Player, ForgeDesign or ArmourForgeDesign, so no game state carries from one check to the next.
 * The Weapon, Armour and WithLegacyIsland helpers build the test items and designs. The forge and
 * armour groups also call checks on the ForgeChecks, Cases, SelfTestCases and TestCases instances
 * they create.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>
/// Self-checks that run without a window. Each group returns its number of failures.
/// </summary>
public static partial class PhysicsSelfTest
{
    /// <summary>
    /// Holding armour from the hotbar, swapping to weapons and empty slots, portal equips and
    /// refreshing the combat stats of an equipped item. Returns the number of failures.
    /// </summary>
    public static int RunHeldArmourChecks()
    {
        // Each Check result is added here, so the return value is the total from every check in
        // this group.
        var failures = 0;

        failures += Check("selecting armour from the hotbar holds it without equipping it", () =>
        {
            // The helmet is added to the bag before it goes on the hotbar, so the final Contains
            // test can show that selecting it did not take it out of the bag.
            var helmet = Armour("held-check-1", EquipSlot.Head);
            var player = new Player();
            player.Inventory.TryAdd(helmet);
            player.Hotbar.Store(1, helmet);
            player.UseHotbarSlot(1);
            // Passes only if the preview is this same instance, the head slot is still empty and
            // the bag still holds the helmet. Holding and equipping are checked as separate
            // states.
            return ReferenceEquals(player.HeldArmourPreview, helmet)
                && player.Equipment.Get(EquipSlot.Head) == null
                && player.Inventory.Contains(helmet);
        });

        failures += Check("selecting a weapon slot puts held armour away and wields the weapon", () =>
        {
            var helmet = Armour("held-check-2", EquipSlot.Head);
            var sword = Weapon("held-check-2-sword", 10f);
            var player = new Player();
            player.Inventory.TryAdd(helmet);
            player.Inventory.TryAdd(sword);
            player.Hotbar.Store(1, helmet);
            player.Hotbar.Store(2, sword);
            // The order matters: slot 1 must put the armour in hand first, or selecting the weapon
            // in slot 2 would have nothing to put away.
            player.UseHotbarSlot(1);
            player.UseHotbarSlot(2);
            return player.HeldArmourPreview == null && ReferenceEquals(player.Equipment.MainHand, sword);
        });

        failures += Check("selecting an empty slot puts held armour away", () =>
        {
            var helmet = Armour("held-check-3", EquipSlot.Head);
            var player = new Player();
            player.Inventory.TryAdd(helmet);
            player.Hotbar.Store(1, helmet);
            player.UseHotbarSlot(1);
            // Nothing was stored in slot 3, so this selects an empty slot.
            player.UseHotbarSlot(3);
            return player.HeldArmourPreview == null;
        });

        failures += Check("a portal equip stows the displaced weapon in the bag, keeping its hotbar slot valid", () =>
        {
            var oldSword = Weapon("portal-equip-old", 10f);
            var forged = Weapon("portal-equip-forged", 300f);
            var player = new Player();
            // The old sword goes through the bag and slot 0 and is wielded from there, so it has a
            // hotbar slot that the portal equip could break.
            player.Inventory.TryAdd(oldSword);
            player.Hotbar.Store(0, oldSword);
            player.UseHotbarSlot(0);
            var floor = new List<ItemDefinition>();
            // Ground is replaced with a callback that records spilled items, so floor.Count == 0
            // later proves nothing was dropped on the way.
            player.Ground = spilled => floor.Add(spilled);
            player.EquipDirect(forged);
            var keptInBag = player.Inventory.Contains(oldSword);
            // Both the bag and the hotbar are read before slot 0 is selected again, so they show
            // the state the portal equip left.
            var keptOnHotbar = ReferenceEquals(player.Hotbar[0], oldSword);
            // Selecting slot 0 again proves the slot still points at something wieldable: the old
            // sword must come back as the main-hand weapon.
            player.UseHotbarSlot(0);
            return floor.Count == 0 && keptInBag && keptOnHotbar
                && ReferenceEquals(player.Equipment.MainHand, oldSword)
                && ReferenceEquals(player.Hotbar[0], oldSword);
        });

        failures += Check("a portal equip puts the new weapon on the hotbar and selects it", () =>
        {
            var forged = Weapon("portal-equip-hotbar", 300f);
            // The player starts with an empty bag and hotbar, so any slot the forged weapon holds
            // must come from EquipDirect itself.
            var player = new Player();
            player.EquipDirect(forged);
            var slot = player.Hotbar.IndexOf(forged);
            // A negative index means the weapon is not on the hotbar, and the check then fails
            // before the selection is compared.
            return slot >= 0 && player.Hotbar.SelectedIndex == slot && ReferenceEquals(player.Equipment.MainHand, forged);
        });

        failures += Check("a portal equip with a full bag puts the displaced weapon on the ground itself", () =>
        {
            var oldSword = Weapon("portal-overflow-old", 10f);
            var forged = Weapon("portal-overflow-forged", 300f);
            var player = new Player();
            // The old sword is equipped directly and never added to the bag, so the filler loop
            // below can fill every bag slot.
            player.Equipment.Equip(oldSword);
            var filler = 0;
            // Fillers are added until TryAdd refuses one, which leaves the bag full. The counter
            // only gives each filler its own id.
            while (player.Inventory.TryAdd(Weapon($"filler-{filler}", 1f)))
            {
                filler++;
            }
            var floor = new List<ItemDefinition>();
            player.Ground = spilled => floor.Add(spilled);
            player.EquipDirect(forged);
            // ReferenceEquals requires the exact displaced instance to reach the Ground callback;
            // a copy or any other item would not count.
            if (!floor.Any(item => ReferenceEquals(item, oldSword)))
            {
                Console.WriteLine("    the displaced weapon never reached the ground");
                return false;
            }
            return ReferenceEquals(player.Equipment.MainHand, forged);
        });

        failures += Check("selecting an empty slot leaves an equipped weapon equipped", () =>
        {
            var sword = Weapon("empty-slot-check", 10f);
            var player = new Player();
            player.Inventory.TryAdd(sword);
            player.Hotbar.Store(1, sword);
            // Slot 1 wields the sword, then the empty slot 3 is selected; the sword must still be
            // the main-hand weapon.
            player.UseHotbarSlot(1);
            player.UseHotbarSlot(3);
            return ReferenceEquals(player.Equipment.MainHand, sword);
        });

        failures += Check("an empty hotbar slot shows empty hands even though the weapon stays equipped", () =>
        {
            var sword = Weapon("empty-slot-render-check", 10f);
            var player = new Player();
            player.Inventory.TryAdd(sword);
            player.Hotbar.Store(1, sword);
            player.UseHotbarSlot(1);
            // The weapon must show while slot 1 is selected. Without this, the later !ShowsWeapon
            // test would also pass if ShowsWeapon never returned true.
            if (!SceneRenderer.ShowsWeapon(player)) { return false; }
            player.UseHotbarSlot(3);
            // Both halves are needed: the weapon is hidden from view, yet it is still the equipped
            // main-hand item.
            return !SceneRenderer.ShowsWeapon(player) && ReferenceEquals(player.Equipment.MainHand, sword);
        });

        failures += Check("a swing already in progress keeps showing the weapon even with an empty slot highlighted", () =>
        {
            var sword = Weapon("empty-slot-mid-swing", 10f);
            // An attack-speed stat is set before the swing, so TryAttack below has a value to pace
            // the swing with.
            sword.SetStat(StatKind.AttackSpeed, 1.2f);
            var player = new Player();
            player.Inventory.TryAdd(sword);
            player.Hotbar.Store(1, sword);
            player.UseHotbarSlot(1);
            // If the attack does not start, there is no swing to keep showing, so the check fails
            // here rather than at the end.
            if (!player.TryAttack()) { return false; }
            player.UseHotbarSlot(3);
            // Showing the weapon mid-swing depends on the swing, not on the highlighted slot:
            // SwingWeapon must still be the sword after slot 3 is selected.
            return SceneRenderer.ShowsWeapon(player) && ReferenceEquals(player.SwingWeapon, sword);
        });

        failures += Check("attacking puts held armour away", () =>
        {
            var helmet = Armour("held-check-4", EquipSlot.Head);
            var player = new Player { Position = new Vector3(0.5f, 41f, 0.5f) };
            player.Inventory.TryAdd(helmet);
            player.Hotbar.Store(1, helmet);
            player.UseHotbarSlot(1);
            // The result of TryAttack is not checked. Only the cleared preview matters, whether or
            // not the attack goes through.
            player.TryAttack();
            return player.HeldArmourPreview == null;
        });

        failures += Check("equipping held armour via the inventory screen clears the hand next frame", () =>
        {
            var helmet = Armour("held-check-5", EquipSlot.Head);
            var player = new Player { Position = new Vector3(0.5f, 41f, 0.5f) };
            player.Inventory.TryAdd(helmet);
            player.Hotbar.Store(1, helmet);
            player.UseHotbarSlot(1);
            // Equipping goes through the inventory-screen path, not the hotbar, so the hand
            // preview is not cleared by a slot change.
            player.EquipFromInventory(helmet);
            var terrain = new TestTerrain(int.MaxValue, 0);
            // Exactly one Update of 1/60 s runs, so the preview must be cleared within that single
            // frame.
            player.Update(terrain, 1f / 60f, Vector3.Zero, false, false, false, null);
            return player.HeldArmourPreview == null && ReferenceEquals(player.Equipment.Get(EquipSlot.Head), helmet);
        });

        failures += Check("editing an equipped weapon in place leaves stale combat stats until refreshed", () =>
        {
            var sword = Weapon("refresh-check", 10f);
            var player = new Player();
            player.Equipment.Equip(sword);
            // The three stages run in order: the total starts at 10 after equipping.
            if (!Near(player.Equipment.Totals[StatKind.Damage], 10f, 0.01f)) { return false; }
            sword.SetStat(StatKind.Damage, 250f);
            // The edit changes the item's own stat, but Totals must still read 10. This shows the
            // totals are stored and do not follow the item on their own.
            if (!Near(player.Equipment.Totals[StatKind.Damage], 10f, 0.01f)) { return false; }
            player.Equipment.RefreshIfEquipped(sword);
            // Only after RefreshIfEquipped is the new value of 250 expected. Near allows a 0.01
            // tolerance for float arithmetic.
            return Near(player.Equipment.Totals[StatKind.Damage], 250f, 0.01f);
        });

        failures += Check("refreshing an item that is not equipped does nothing", () =>
        {
            var equipped = Weapon("refresh-noop-equipped", 10f);
            var elsewhere = Weapon("refresh-noop-elsewhere", 20f);
            var player = new Player();
            player.Equipment.Equip(equipped);
            // The unequipped item's damage is raised to 999, so the total would move away from 10
            // if the refresh took it into account.
            elsewhere.SetStat(StatKind.Damage, 999f);
            player.Equipment.RefreshIfEquipped(elsewhere);
            return Near(player.Equipment.Totals[StatKind.Damage], 10f, 0.01f);
        });

        // Prints the pass message only when the count is zero; otherwise the message gives how
        // many checks failed.
        Console.WriteLine(failures == 0 ? "All held-armour checks passed." : $"{failures} held-armour check(s) FAILED.");
        return failures;
    }

    /// <summary>
    /// Builds a sword-archetype weapon with the given string as both id and name, and with the
    /// given damage stat.
    /// </summary>
    private static ItemDefinition Weapon(string id, float damage)
    {
        var item = ItemDefinition.NewWeapon(Archetype.Sword);
        item.Id = id;
        item.Name = id;
        item.SetStat(StatKind.Damage, damage);
        return item;
    }

    /// <summary>
    /// Builds an armour piece for the given slot with the string as both id and name. No stats are
    /// set.
    /// </summary>
    private static ItemDefinition Armour(string id, EquipSlot slot)
    {
        var item = ItemDefinition.NewArmour(slot);
        item.Id = id;
        item.Name = id;
        return item;
    }

    /// <summary>
    /// A fresh sword holds its core and nothing else: every filled cell is a core cell, all on
    /// the middle sheet of the core column, running unbroken up from row 0.
    /// </summary>
    private static bool FreshDesignIsConnectedAndMinimal()
    {
        var d = new ForgeDesign(ForgeWeaponKind.Sword);
        var cells = d.FilledCells().ToList();
        if (cells.Count == 0) { Console.WriteLine("    a fresh design holds no core at all"); return false; }
        // Item1, Item2 and Item3 are column, row and layer. The ?.IsCore != true test fails a null
        // cell and a non-core cell alike.
        if (cells.Any(c => c.Item1 != d.CoreColumn || c.Item3 != ForgeLayer.Middle || d.At(c.Item1, c.Item2, c.Item3)?.IsCore != true))
        { Console.WriteLine($"    a fresh design holds {cells.Count} cell(s), not only its core column"); return false; }
        // Rows 0 up to the count, each one filled, is a core with no gap in it.
        return cells.Select(c => c.Item2).OrderBy(y => y).SequenceEqual(Enumerable.Range(0, cells.Count));
    }

    /// <summary>Beside the core, on either side, a block goes down.</summary>
    private static bool PlaceTouchingTheCoreIsAccepted()
    {
        var d = new ForgeDesign(ForgeWeaponKind.Sword);
        int col = d.CoreColumn;
        // Each side is tested with CanPlace before TryPlace, and the && chain stops at the first
        // refusal. The At calls then confirm that both blocks are really in the design.
        return d.CanPlace(col - 1, 0, ForgeLayer.Middle) && d.TryPlace(col - 1, 0, ForgeLayer.Middle, ForgeMaterial.Iron)
            && d.CanPlace(col + 1, 0, ForgeLayer.Middle) && d.TryPlace(col + 1, 0, ForgeLayer.Middle, ForgeMaterial.Iron)
            && d.At(col - 1, 0, ForgeLayer.Middle) != null && d.At(col + 1, 0, ForgeLayer.Middle) != null;
    }

    /// <summary>The tip of a run of blocks comes off alone: nothing under it goes with it.</summary>
    private static bool RemovingALeafPrunesNothingElse()
    {
        var d = new ForgeDesign(ForgeWeaponKind.Sword);
        int col = d.CoreColumn;
        // Walks up the core column to the first empty row. For example, a core filling rows 0 to 2
        // leaves y at 3.
        int y = 0;
        while (d.At(col, y, ForgeLayer.Middle) != null) y++;
        // Two blocks are stacked above the core, at y and y + 1, so the upper one is a tip with
        // the lower one still holding it to the core.
        if (!d.TryPlace(col, y, ForgeLayer.Middle, ForgeMaterial.Iron) || !d.TryPlace(col, y + 1, ForgeLayer.Middle, ForgeMaterial.Iron))
        { Console.WriteLine($"    FLOOR: two blocks would not go down above the core at row {y}"); return false; }
        // The count is taken with both blocks placed, so exactly one fewer is expected after
        // removing the tip.
        int before = d.FilledCells().Count();
        // A refused removal counts as a failure.
        if (!d.TryRemove(col, y + 1, ForgeLayer.Middle, out var pruned)) return false;
        return pruned.Count == 0 && d.At(col, y, ForgeLayer.Middle) != null && d.FilledCells().Count() == before - 1;
    }

    /// <summary>A print whose cell at the top corner touches nothing, as an old save could hold.</summary>
    private static ForgeDesign WithLegacyIsland(out (int X, int Y) island)
    {
        var fresh = new ForgeDesign(ForgeWeaponKind.Sword);
        // The fresh design's blueprint already holds the core cells. The extra cell is then added
        // straight to its cell list, not through TryPlace.
        var print = fresh.ToBlueprint();
        // The island is the cell at column 0 on the top row of the design.
        island = (0, fresh.Height - 1);
        print.Cells.Add(new ForgeCellData { X = island.X, Y = island.Y, Layer = ForgeLayer.Middle, Material = ForgeMaterial.Steel });
        // The design is rebuilt from the edited blueprint, the same way a saved print is reopened.
        return new ForgeDesign(ForgeWeaponKind.Sword, print);
    }

    /// <summary>An island reopened from an old print stays through a removal far from it.</summary>
    private static bool IslandSurvivesUnrelatedRemoval()
    {
        var d = WithLegacyIsland(out var island);
        // If the rebuilt design dropped the island on load, the removal test below would prove
        // nothing, so this is checked first.
        if (d.At(island.X, island.Y, ForgeLayer.Middle) == null)
        { Console.WriteLine("    FLOOR: the old print's island did not come back with it"); return false; }
        int col = d.CoreColumn;
        int y = 0;
        while (d.At(col, y, ForgeLayer.Middle) != null) y++;
        if (!d.TryPlace(col, y, ForgeLayer.Middle, ForgeMaterial.Iron))
        { Console.WriteLine($"    FLOOR: no block would go down above the core at row {y}"); return false; }
        if (!d.TryRemove(col, y, ForgeLayer.Middle, out var pruned)) return false;
        // The island must not be in the pruned set and must still be filled afterwards. Pruned
        // entries are column, row and layer tuples.
        return !pruned.Contains((island.X, island.Y, ForgeLayer.Middle)) && d.At(island.X, island.Y, ForgeLayer.Middle) != null;
    }

    /// <summary>Taking the island's own cell takes that cell alone, and the core stays whole.</summary>
    private static bool RemovingTheOnlyLegacyIslandCellRemovesJustThatCell()
    {
        var d = WithLegacyIsland(out var island);
        // Counted with the island present, so removing it should leave exactly one cell fewer.
        int before = d.FilledCells().Count();
        if (!d.TryRemove(island.X, island.Y, ForgeLayer.Middle, out var pruned)) return false;
        // The core takes no damage: nothing else is pruned, and the island's cell alone is gone.
        return pruned.Count == 0 && d.At(island.X, island.Y, ForgeLayer.Middle) == null && d.FilledCells().Count() == before - 1;
    }

    /// <summary>
    /// A column laid up through three shells of a helmet comes down with the inner block it
    /// stands on, while an inner block beside it stays.
    /// </summary>
    private static bool RemovingAnArmourBlockBringsDownWhatItWasHoldingUp()
    {
        var d = new ArmourForgeDesign(ArmourPieceKind.Helmet);
        // Takes the top row of each of the three shells, from innermost (0) to outermost (2).
        int inner = d.LayerBox(0).MaxY, outer = d.LayerBox(1).MaxY, outmost = d.LayerBox(2).MaxY;
        // Three blocks stack at first coordinate 0 through the shells' top rows, and one more sits
        // at first coordinate 1 on the inner shell. Any refusal aborts the check as a setup
        // failure.
        if (!d.TryPlace(0, inner, 0, ForgeMaterial.Iron) || !d.TryPlace(0, outer, 0, ForgeMaterial.Iron)
            || !d.TryPlace(0, outmost, 0, ForgeMaterial.Iron) || !d.TryPlace(1, inner, 0, ForgeMaterial.Iron))
        { Console.WriteLine("    FLOOR: a column through three shells and a block beside it would not go down"); return false; }
        if (!d.TryRemove(0, inner, 0, out var pruned)) return false;
        // A set is used so the comparison ignores order and counts each pruned position once.
        var fell = pruned.ToHashSet();
        // Removing the inner block must prune exactly the two outer blocks above it. Their cells
        // must be empty, while the inner neighbour at first coordinate 1 stays.
        return fell.SetEquals(new[] { (0, outer, 0), (0, outmost, 0) })
            && d.At(0, outer, 0) == null && d.At(0, outmost, 0) == null && d.At(1, inner, 0) != null;
    }

    /// <summary>Runs the weapon forge and loot checks and prints a summary. Returns the number of failures.</summary>
    public static int RunForgeChecks()
    {
        var failures = 0;
        // One ForgeChecks and one Cases instance serve every check in this run that uses them.
        var forge = new ForgeChecks();
        var cases = new Cases();

        // The static forge checks are passed as method groups, beside the instance checks on forge
        // and cases.
        failures += Check("a fresh design starts with a connected core and nothing else",
            FreshDesignIsConnectedAndMinimal);
        failures += Check("a block touching the core can be placed",
            PlaceTouchingTheCoreIsAccepted);
        failures += Check("a block touching nothing cannot be placed",
            forge.TopCornerRefusesPlacement);
        failures += Check("an already-filled cell (the core) refuses a second placement",
            forge.CoreColumnRefusesPlacement);
        failures += Check("placement chains transitively away from the core",
            forge.HandleCellsEndBelowRowSix);
        failures += Check("the starting handle takes the material you are holding, and keeps it through a reopen",
            forge.CoreRepaintsButStays);
        failures += Check("the core cannot be removed",
            forge.CoreCannotBeRemoved);
        failures += Check("removing a bridge cell prunes everything stranded beyond it",
            forge.RemovalCascadesToSupportedBlocks);
        failures += Check("removing a leaf prunes nothing else",
            RemovingALeafPrunesNothingElse);
        failures += Check("a pre-existing disconnected island (a legacy blueprint reopened) survives an unrelated removal",
            IslandSurvivesUnrelatedRemoval);
        failures += Check("removing a cell from a pre-existing disconnected island only removes that one cell",
            RemovingTheOnlyLegacyIslandCellRemovesJustThatCell);
        failures += Check("damage and durability only ever come from their own zone",
            forge.DamageNeedsBladeDurabilityGrowsWithHandle);
        failures += Check("sword and axe map to themselves; both spear kinds - and legacy mace - make spears",
            forge.ArchetypeFollowsWeaponKind);
        failures += Check("the axe's handle is a column strip on the left, not a row band at the bottom",
            forge.AxeHandleGrowsSideways);
        failures += Check("a saved blueprint reopens in the forge with exactly the same filled cells",
            forge.ItemRoundTripKeepsCells);
        failures += Check("editing a saved design keeps its identity and overrides, updating only what the forge owns",
            forge.ReforgeKeepsIdentity);
        failures += Check("re-saving an edited design never compounds the height-speed slowdown",
            forge.OversizedWeaponKeepsAttackSpeed);
        failures += Check("a blueprint round-trips the exact same filled cells",
            forge.BlueprintMatchesCells);
        failures += Check("a finished design becomes an item carrying the same stats and shape",
            forge.ItemDefinitionMatchesDesign);
        failures += Check("applying a forge style to a plain weapon and saving it preserves its shape",
            forge.SecondItemSavesUnderOwnId);
        failures += Check("styling and saving a new weapon does not corrupt an unrelated item sharing its generated id",
            forge.ForgedCopyDoesNotOverwriteOriginal);
        failures += Check("the model builder places each cell at its mapped voxel",
            forge.ModelPlacesHandleAndBlade);
        failures += Check("a cell can be placed behind or in front of one that already fills that column",
            forge.BlocksStackAcrossLayers);
        failures += Check("a layer with no depth or in-plane neighbour cannot be placed",
            forge.FrontCornerRefusesPlacement);
        failures += Check("removing a cell prunes what depended on it through the depth axis too",
            forge.RemovalCarriesLayerCells);
        failures += Check("damage sums across every filled layer at a position, not just one",
            forge.ThickeningRaisesDamage);
        failures += Check("a cell's layer defaults to Middle when not specified",
            forge.CellDataDefaultsToMiddleLayer);
        failures += Check("back, middle and front map to three distinct, non-overlapping voxel ranges",
            forge.ModelFillsThreeLayers);

        // The last two checks in this group cover loot drops and rarity rather than design
        // editing.
        failures += Check("a drop is exactly an item the Gamemaker made - its name, its rarity and its numbers, never a variant",
            forge.LootDropsMatchForgedFiles);
        failures += Check("an item comes up in rolled loot as often as the rarity its maker gave it",
            cases.RaritySpread);

        // The summary covers every forge and loot check above.
        Console.WriteLine(failures == 0 ? "All forge checks passed." : $"{failures} forge check(s) FAILED.");
        return failures;
    }

    /// <summary>
    /// Checks for the layered armour forge, with the avatar, villager and view-distance checks
    /// that run beside it, followed by the leg armour checks. Returns the number of failures.
    /// </summary>
    public static int RunArmourForgeChecks()
    {
        var failures = 0;
        // Three check-set instances are created once and shared by all of their checks in this
        // run.
        var cases = new Cases();
        var villagers = new SelfTestCases();
        var shells = new TestCases();
        failures += Check("mixing materials in a piece of armour pays a little, leaves a single material alone, and never climbs a tier",
            cases.ArmourMixRating);
        failures += Check("a worn boot keeps its sole, which the rig canvas has no room for until it is lifted",
            cases.BootSoleSurvivesLift);
        failures += Check("a change to the armour rule reaches the piece already on the player's back, not just the one in the library",
            cases.WornPieceRatedOnLoad);
        failures += Check("every drawn piece of armour is worth what its own blocks say, so a change to the rule reaches the pieces already forged",
            cases.DrawnPiecesMatchBlocks);
        failures += Check("the shells tile every position around the body exactly once, and never the body itself",
            cases.HelmetBodyHasNoLayer);
        failures += Check("each shell sits one voxel further out than the last, on all six sides",
            cases.HelmetLayersGrowByOne);
        failures += Check("the neck opening keeps only a two-deep rim of the underside buildable",
            cases.HelmetUndersideEditable);
        failures += Check("each piece opens at the ends a limb passes through, and is closed at the others",
            cases.SideRimsEditable);
        failures += Check("every piece wraps its own body part and lands in its own equipment slot",
            cases.PieceKindsHaveOwnSlotAndBody);
        failures += Check("the innermost shell places freely; an outer shell block needs something to hold it",
            cases.OuterLayerNeedsInner);
        failures += Check("removing a block brings down what it was holding up, and nothing else",
            RemovingAnArmourBlockBringsDownWhatItWasHoldingUp);
        failures += Check("an edge block is the same block whichever face it is reached from",
            cases.FacesShareCornerCell);
        failures += Check("every face grid maps onto its own shell and nowhere else",
            CanvasWalkingRound);
        failures += Check("armour and weight both come straight from what was built",
            TwoLayersWeighMore);
        failures += Check("the reference piece is exactly the plain sum, so the table still means what it says",
            ALumpOfOneMaterialRunsTheOldSum);
        failures += Check("a boot drawn around the old backwards foot is brought forward, and one drawn today is left alone",
            ABootGoneByTheHandleStillComesApart);
        failures += Check("every piece of armour is built around the body part it wraps, boots included",
            TheCanvasAndTheBodyTheyAreWornONTurnInTheSameDirection);
        failures += Check("a mixed piece is worth a little more than its blocks averaged, and never a lot more",
            MixingItsMetalsRunsTheSumForNothing);
        failures += Check("density cannot beat tier: a packed steel set stays under a reference skysteel one",
            BigTestsDoNotRunAwayWithTheHelmet);
        failures += Check("leather is the light choice: least armour per block, most per kilogram",
            LeatherReachesTheForgesLists);
        failures += Check("running takes bigger steps, not merely faster ones",
            IdleRideAndSwimClipsKeepTheShipPose);
        failures += Check("the avatar bobs while walking, lifts its feet, and settles when still",
            TheStrideCountsOncePerStrideAndMovesLaughSames);
        failures += Check("the waist twists WITH the sword arm through a swing, a little ahead of it",
            TheWaistLeadsABladeThroughCentre);
        failures += Check("all five villager bodies pass the delivered avatar validation",
            villagers.VillagerBodiesAreDistinct);
        failures += Check("the armour forge's material list fits its panel however many materials exist",
            villagers.ForgeMaterialListScrolls);
        failures += Check("every shipped villager design names the trade it fills",
            villagers.ShippedVillagersHaveTrades);
        failures += Check("winding up the view distance loads the new ground where you stand",
            villagers.WidestRungWidensWorld);
        failures += Check("view distance climbs the ladder to 6 km, and survives the save",
            villagers.ViewLadderIsConsistent);
        failures += Check("every villager material's block colour matches its own swatch",
            villagers.PainterSwatchesMatchBlocks);
        failures += Check("the villager sets transcribed clean and pass their delivered budgets",
            villagers.VillagerArmourSetsAreWearable);
        failures += Check("the villager wardrobe seeds once into the item library",
            villagers.VillagerOutfitsAreSeeded);
        failures += Check("the Miner's set is four legal, supported, leather-and-iron pieces, and the forge refuses nothing in it",
            villagers.MinersSetIsForgeLegal);
        failures += Check("the Miner's boots are drawn around the foot they are worn on, and would not fit the foot behind it",
            villagers.BootsRegisteredOnFoot);
        failures += Check("coverage measures the innermost shell only, so outer bulk cannot fake protection",
            villagers.CoverageHeldAcrossLayers);
        failures += Check("a saved piece reopens with exactly the same blocks",
            villagers.DesignRoundTrips);
        failures += Check("forging writes armour, weight and the shape onto the item, and cloning keeps them",
            villagers.ForgedItemCarriesStats);
        failures += Check("the avatar's hard hat imports as a legal, fully supported helmet across several shells",
            villagers.HardHatIsValid);
        failures += Check("every armour slot has geometry to show, forged or not",
            shells.ArmourShellsAreEditable);
        failures += Check("a real piece lands in a sane balance range, so the per-block rates stay calibrated",
            shells.HardHatMatchesArmourRate);

        // The leg armour count is added before the summary, so the printed total includes those
        // checks.
        failures += RunLegArmourChecks();
        Console.WriteLine(failures == 0 ? "All armour forge checks passed." : $"{failures} armour forge check(s) FAILED.");
        return failures;
    }

    /// <summary>
    /// On-foot swimming and breath: the player settles at the surface of deep water, breath runs
    /// down with the head under and refills above it, staying under drowns, and shallow water is
    /// waded rather than swum. Returns the number of failures.
    /// </summary>
    public static int RunSwimmingChecks()
    {
        var failures = 0;

        failures += Check("a player dropped into deep water rises and settles at the surface", () =>
        {
            // The surface is at height 70 and the player starts at 44, below it. 900 steps of 1/60
            // s give 15 seconds to rise.
            const int surface = 70;
            var lake = new Lake(surface);
            var player = new Player { Position = new Vector3(0.5f, 44f, 0.5f) };
            for (var i = 0; i < 900; i++)
            {
                player.Update(lake, 1f / 60f, Vector3.Zero, false, false, false, 0f);
            }
            // Fails if the top of the player, Y + Height, is still below the surface. For example,
            // with the surface at 70, a Y of 68 passes only if Height is at least 2.
            if (player.Position.Y + Player.Height < surface) { return false; }
            // The feet may be at most 1 above the surface, and vertical speed must be under 1, so
            // the player has settled rather than bouncing through.
            if (player.Position.Y > surface + 1f) { return false; }
            return MathF.Abs(player.Velocity.Y) < 1f;
        });

        failures += Check("breath runs down only while the head is under, and refills above it", () =>
        {
            var lake = new Lake(80);
            var player = new Player { Position = new Vector3(0.5f, 50f, 0.5f) };
            for (var i = 0; i < 120; i++) // two seconds with the head under, not holding jump
            {
                player.Update(lake, 1f / 60f, Vector3.Zero, false, false, false, 0f);
            }
            // 120 steps are two seconds. Breath must have dropped below 14, the value the shore
            // and wading checks expect a player who stays clear of water to keep.
            if (player.Breath >= 14f) { return false; }
            if (!player.IsUnderwater) { return false; }
            // On dry land the head stays clear, so the breath stays full.
            var land = new TestTerrain(1000, 0);
            // The shore half uses a separate player on terrain with no water in play. 600 steps
            // are ten seconds, and its breath must stay within 0.01 of 14.
            var ashore = new Player { Position = new Vector3(0.5f, 41f, 0.5f) };
            for (var i = 0; i < 600; i++)
            {
                ashore.Update(land, 1f / 60f, Vector3.Zero, false, false, false, 0f);
            }
            return ashore.Breath >= 13.99f && !ashore.IsUnderwater;
        });

        failures += Check("diving and staying under empties the breath and then drowns you", () =>
        {
            var lake = new Lake(80);
            var player = new Player { Position = new Vector3(0.5f, 50f, 0.5f) };
            var healthBefore = player.Health;
            for (var i = 0; i < 1500; i++) // 25 s under, holding dive
            {
                // The sixth argument is true here and false in every other swimming check, and it
                // is the one the inline comment calls holding dive.
                player.Update(lake, 1f / 60f, Vector3.Zero, false, false, true, 0f);
            }
            // Passes only if breath is spent to within 0.01 of zero and health is below its
            // starting value. Emptying breath without harm would fail.
            return Near(player.Breath, 0f, 0.01f) && player.Health < healthBefore;
        });

        failures += Check("shallow water is waded through, not swum in", () =>
        {
            // The water level equals the player's starting height, so only the lowest part of the
            // body is in water.
            var ankleDeep = new Lake(41);
            var player = new Player { Position = new Vector3(0.5f, 41f, 0.5f) };
            for (var i = 0; i < 240; i++)
            {
                player.Update(ankleDeep, 1f / 60f, Vector3.Zero, false, false, false, 0f);
            }
            // Four seconds of wading must not start swimming or put the head under, and breath
            // must stay at 14.
            return !player.IsSwimming && !player.IsUnderwater && Near(player.Breath, 14f, 0.01f);
        });

        // The stroke checks are added to this group's count before the summary is printed.
        failures += RunSwimStrokeChecks();

        // The summary covers the four checks above and the stroke checks.
        Console.WriteLine(failures == 0 ? "All swimming checks passed." : $"{failures} swimming check(s) FAILED.");
        return failures;
    }
}
