/*
 * Runs self-checks on weapon forging, each returning true on a pass; some print the reason for a
 * failure to the console before returning false. Each check starts from a fresh ForgeDesign of one
 * weapon kind. It places, removes or repaints cells on the back, middle and front layers, then
 * compares the result against computed damage and durability, a blueprint, an item definition, a
 * saved item database, a built chunk model or rolled loot. The checks share no state and can run
 * in any order. Two save to a temporary ItemDatabase folder that is deleted in a finally block.
 * The loot check only reads the project's real items path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Belnozo.Core;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    private sealed partial class ForgeChecks
    {
        /// <summary>
        /// Passes only if both CanPlace and TryPlace refuse the top-left cell (0, Height - 1) on
        /// the middle layer, so the query and the action must agree on that cell.
        /// </summary>
        internal bool TopCornerRefusesPlacement()
        {
            var d = new ForgeDesign(ForgeWeaponKind.Sword);
            return !d.CanPlace(0, d.Height - 1, ForgeLayer.Middle)
                && !d.TryPlace(0, d.Height - 1, ForgeLayer.Middle, ForgeMaterial.Iron);
        }
        /// <summary>
        /// Row 0 of the middle column holds the core (CoreCannotBeRemoved finds IsCore there), so
        /// placing steel on that occupied cell must fail.
        /// </summary>
        internal bool CoreColumnRefusesPlacement()
        {
            var d = new ForgeDesign(ForgeWeaponKind.Sword);
            int col = d.Width / 2;
            return !d.TryPlace(col, 0, ForgeLayer.Middle, ForgeMaterial.Steel);
        }
        /// <summary>
        /// Stacks iron at rows 4, 5 and 6 of the middle column. Rows 4 and 5 must count as handle
        /// cells and row 6 must not, so on a fresh sword the handle ends between rows 5 and 6. The
        /// damage and durability check below relies on this boundary.
        /// </summary>
        internal bool HandleCellsEndBelowRowSix()
        {
            var d = new ForgeDesign(ForgeWeaponKind.Sword);
            int col = d.Width / 2;
            return d.TryPlace(col, 4, ForgeLayer.Middle, ForgeMaterial.Iron)
                && d.TryPlace(col, 5, ForgeLayer.Middle, ForgeMaterial.Iron)
                && d.TryPlace(col, 6, ForgeLayer.Middle, ForgeMaterial.Iron)
                && d.IsHandleCell(col, 4) && d.IsHandleCell(col, 5) && !d.IsHandleCell(col, 6);
        }
        /// <summary>
        /// Walks through every repaint rule in one design. The core accepts a new material and
        /// keeps its core flag. It still refuses removal, and an identical repaint returns false.
        /// An empty cell refuses a repaint, while an ordinary placed block accepts one. Each
        /// failure prints which rule broke.
        /// </summary>
        internal bool CoreRepaintsButStays()
        {
            var d = new ForgeDesign(ForgeWeaponKind.Sword);
            int col = d.CoreColumn;
            // The core is repainted in place, and a repaint is not a move.
            if (!d.TryRepaint(col, 0, ForgeLayer.Middle, ForgeMaterial.Iron))
            { Console.WriteLine("    the core refused a repaint"); return false; }
            var core = d.At(col, 0, ForgeLayer.Middle);
            if (core == null || !core.Value.IsCore || core.Value.Material != ForgeMaterial.Iron)
            { Console.WriteLine("    the repainted core is not iron, or not the core"); return false; }
            if (d.TryRemove(col, 0, ForgeLayer.Middle, out _))
            { Console.WriteLine("    a repainted core could be removed"); return false; }
            if (d.TryRepaint(col, 0, ForgeLayer.Middle, ForgeMaterial.Iron))
            { Console.WriteLine("    repainting with the same material counted as a change"); return false; }
            // The top row of the core column is expected to be empty on a fresh design, so this
            // repaint has no block to act on.
            if (d.TryRepaint(col, d.Height - 1, ForgeLayer.Middle, ForgeMaterial.Iron))
            { Console.WriteLine("    an empty cell took a repaint"); return false; }
            // Climbs the core column to its first empty row, so the wood lands directly on
            // whatever the fresh design already stacks there. The loop ends at y of at least 1
            // because the checks above proved row 0 holds the core.
            int y = 0;
            while (d.At(col, y, ForgeLayer.Middle) != null) y++;
            if (!d.TryPlace(col, y, ForgeLayer.Middle, ForgeMaterial.Wood))
            { Console.WriteLine($"    could not place a block at row {y} above the core"); return false; }
            if (!d.TryRepaint(col, y, ForgeLayer.Middle, ForgeMaterial.Copper))
            { Console.WriteLine("    a placed block refused a repaint"); return false; }

            // The repainted core survives saving and reopening.
            var reopened = new ForgeDesign(ForgeWeaponKind.Sword, d.ToBlueprint());
            // The blueprint round trip must carry both the repainted material and the core flag,
            // and removal must still be refused after reopening.
            var reopenedCore = reopened.At(col, 0, ForgeLayer.Middle);
            if (reopenedCore == null || !reopenedCore.Value.IsCore || reopenedCore.Value.Material != ForgeMaterial.Iron)
            { Console.WriteLine($"    reopened, the core is {reopened.At(col, 0, ForgeLayer.Middle)}"); return false; }
            if (reopened.TryRemove(col, 0, ForgeLayer.Middle, out _))
            { Console.WriteLine("    reopened, the core could be removed"); return false; }
            return true;
        }
        /// <summary>
        /// Both conditions are needed. A refusal alone would also pass on an empty cell, and the
        /// null-conditional compared with true makes a missing cell fail rather than throw.
        /// </summary>
        internal bool CoreCannotBeRemoved()
        {
            var d = new ForgeDesign(ForgeWeaponKind.Sword);
            int core = d.Width / 2;
            return !d.TryRemove(core, 0, ForgeLayer.Middle, out _)
                && d.At(core, 0, ForgeLayer.Middle)?.IsCore == true;
        }
        /// <summary>
        /// Removing the lowest of three stacked blocks must empty all three cells. The out list
        /// names only the blocks carried away with it, rows 5 and 6, and not the removed block
        /// itself, so its count is exactly 2.
        /// </summary>
        internal bool RemovalCascadesToSupportedBlocks()
        {
            var d = new ForgeDesign(ForgeWeaponKind.Sword);
            int col = d.Width / 2;
            d.TryPlace(col, 4, ForgeLayer.Middle, ForgeMaterial.Iron);
            d.TryPlace(col, 5, ForgeLayer.Middle, ForgeMaterial.Iron);
            d.TryPlace(col, 6, ForgeLayer.Middle, ForgeMaterial.Iron);
            if (!d.TryRemove(col, 4, ForgeLayer.Middle, out var supported)) return false;
            return d.At(col, 4, ForgeLayer.Middle) == null
                && d.At(col, 5, ForgeLayer.Middle) == null
                && d.At(col, 6, ForgeLayer.Middle) == null
                && supported.Count == 2
                && supported.Contains((col, 5, ForgeLayer.Middle))
                && supported.Contains((col, 6, ForgeLayer.Middle));
        }
        /// <summary>
        /// Traces how handle and blade cells feed the stats. A fresh sword has zero damage but
        /// positive durability. Iron on rows 4 and 5, which are handle cells, raises durability
        /// while damage stays 0. Steel on row 6, past the handle, gives damage above 0 and leaves
        /// durability within 0.01 of its earlier value.
        /// </summary>
        internal bool DamageNeedsBladeDurabilityGrowsWithHandle()
        {
            var sword = new ForgeDesign(ForgeWeaponKind.Sword);
            int col = sword.Width / 2;
            if (sword.ComputeDamage() != 0) return false;
            if (sword.ComputeDurability() <= 0) return false;
            float durability0 = sword.ComputeDurability();

            sword.TryPlace(col, 4, ForgeLayer.Middle, ForgeMaterial.Iron);
            sword.TryPlace(col, 5, ForgeLayer.Middle, ForgeMaterial.Iron);
            if (sword.ComputeDamage() != 0) return false;
            if (sword.ComputeDurability() <= durability0) return false;
            float durability1 = sword.ComputeDurability();

            sword.TryPlace(col, 6, ForgeLayer.Middle, ForgeMaterial.Steel);
            return sword.ComputeDamage() > 0
                && Near(sword.ComputeDurability(), durability1, 0.01f);
        }
        /// <summary>
        /// Mace is expected to map to the Spear archetype, not a separate one, so changing that
        /// mapping fails this check.
        /// </summary>
        internal bool ArchetypeFollowsWeaponKind()
        {
            return new ForgeDesign(ForgeWeaponKind.Sword).Archetype == Archetype.Sword
                && new ForgeDesign(ForgeWeaponKind.Axe).Archetype == Archetype.Axe
                && new ForgeDesign(ForgeWeaponKind.Spear).Archetype == Archetype.Spear
                && new ForgeDesign(ForgeWeaponKind.Mace).Archetype == Archetype.Spear;
        }
        /// <summary>
        /// On an axe the handle runs along row 0 instead of up a column. The core column must be a
        /// handle cell left of HandleColumns, and column HandleColumns itself must not be. For
        /// example, with the core at column 1 and HandleColumns at 3, steel goes into columns 2 and
        /// 3, and every placement must succeed.
        /// </summary>
        internal bool AxeHandleGrowsSideways()
        {
            var axe = new ForgeDesign(ForgeWeaponKind.Axe);
            int w = axe.CoreColumn;
            if (!axe.IsHandleCell(w, 0)) return false;
            if (w >= axe.HandleColumns) return false;
            int right = axe.HandleColumns;
            if (axe.IsHandleCell(right, 0)) return false;
            for (int x = w + 1; x <= right; x++)
                if (!axe.TryPlace(x, 0, ForgeLayer.Middle, ForgeMaterial.Steel)) return false;
            return axe.ComputeDamage() > 0 && axe.ComputeDurability() > 0;
        }
        /// <summary>
        /// The front-layer copper at row 5 sits on the same cell as middle-layer steel. Comparing
        /// hash sets of (x, y, layer, material) tuples checks that the item's forge keeps every
        /// layer, whatever the order of the cells.
        /// </summary>
        internal bool ItemRoundTripKeepsCells()
        {
            var d = new ForgeDesign(ForgeWeaponKind.Sword);
            int col = d.CoreColumn;
            d.TryPlace(col, 4, ForgeLayer.Middle, ForgeMaterial.Iron);
            d.TryPlace(col, 5, ForgeLayer.Middle, ForgeMaterial.Steel);
            d.TryPlace(col, 5, ForgeLayer.Front, ForgeMaterial.Copper);
            d.TryPlace(col, 6, ForgeLayer.Middle, ForgeMaterial.Steel);

            var item = d.ToItemDefinition();
            var back = new ForgeDesign(item.Forge.Kind, item.Forge);
            return d.FilledCells().ToHashSet()
                .SetEquals(back.FilledCells().ToHashSet());
        }
        /// <summary>
        /// ApplyTo after a reforge must refresh the forge-derived stats without touching identity
        /// or hand-set values. The name, id, rarity and a manually set Reach of 5 must survive,
        /// while the extra steel at row 7 must raise Damage above its value before the edit.
        /// </summary>
        internal bool ReforgeKeepsIdentity()
        {
            var sword = new ForgeDesign(ForgeWeaponKind.Sword);
            int col = sword.CoreColumn;
            sword.TryPlace(col, 4, ForgeLayer.Middle, ForgeMaterial.Steel);
            sword.TryPlace(col, 5, ForgeLayer.Middle, ForgeMaterial.Steel);
            sword.TryPlace(col, 6, ForgeLayer.Middle, ForgeMaterial.Steel);

            var item = sword.ToItemDefinition();
            item.Name = "Heirloom";
            item.Id = "heirloom";
            item.Rarity = Rarity.Epic;
            item.SetStat(StatKind.Reach, 5f);
            float damage0 = item.Stat(StatKind.Damage);

            var reopened = new ForgeDesign(item.Forge.Kind, item.Forge);
            if (!reopened.TryPlace(col, 7, ForgeLayer.Middle, ForgeMaterial.Steel)) return false;
            reopened.ApplyTo(item);

            return item.Name == "Heirloom" && item.Id == "heirloom" && item.Rarity == Rarity.Epic
                && Near(item.Stat(StatKind.Reach), 5f, 0.001f)
                && item.Stat(StatKind.Damage) > damage0;
        }

        /// <summary>
        /// Stacks steel on rows 4 through 25 across all three layers. The TryPlace results are not
        /// checked; the check only requires the height fraction to exceed the tuning reference.
        /// </summary>
        internal bool OversizedWeaponKeepsAttackSpeed()
        {
            // A weapon can be built taller than the working area.
            var d = new ForgeDesign(ForgeWeaponKind.Sword);
            int c = d.CoreColumn;
            for (int y = 4; y <= 25; y++)
                d.TryPlace(c, y, ForgeLayer.Middle, ForgeMaterial.Steel);
            for (int y = 4; y <= 25; y++)
                d.TryPlace(c, y, ForgeLayer.Front, ForgeMaterial.Steel);
            for (int y = 4; y <= 25; y++)
                d.TryPlace(c, y, ForgeLayer.Back, ForgeMaterial.Steel);
            // Without exceeding the tuning reference, the design would not be oversized and the
            // attack speed checks below would prove nothing.
            if (d.ComputeHeightFraction() <= CombatTuning.Current.SizeSpeedReferenceFraction) return false;

            var item = d.ToItemDefinition();
            float taller = item.Stat(StatKind.AttackSpeed);

            // Reopening and reapplying the oversized design keeps its attack speed.
            var backD = new ForgeDesign(item.Forge.Kind, item.Forge);
            // Reopening and applying twice, each time from the item's own forge, must keep
            // AttackSpeed within 0.0001 of the first conversion, so repeated applies must not
            // drift.
            backD.ApplyTo(item);
            var again = new ForgeDesign(item.Forge.Kind, item.Forge);
            again.ApplyTo(item);
            return Near(item.Stat(StatKind.AttackSpeed), taller, 0.0001f);
        }
        /// <summary>
        /// The blueprint must carry the same width, height and kind as the design. Its cells are
        /// projected to the tuple shape that FilledCells yields, so the two sets can be compared
        /// directly.
        /// </summary>
        internal bool BlueprintMatchesCells()
        {
            var axe = new ForgeDesign(ForgeWeaponKind.Axe);
            int col = axe.CoreColumn;
            axe.TryPlace(col, 4, ForgeLayer.Middle, ForgeMaterial.Copper);
            axe.TryPlace(col, 5, ForgeLayer.Middle, ForgeMaterial.Steel);

            var back = axe.ToBlueprint();
            var was = axe.FilledCells().ToHashSet();
            var now = back.Cells.Select(c => (c.X, c.Y, c.Layer, c.Material)).ToHashSet();
            return back.Width == axe.Width && back.Height == axe.Height && back.Kind == axe.Kind
                && was.SetEquals(now);
        }
        /// <summary>
        /// The item's stats must equal the design's own computed values within 0.01. The forge must
        /// keep one cell per placed block, so BlockCount also covers the core.
        /// </summary>
        internal bool ItemDefinitionMatchesDesign()
        {
            var sword = new ForgeDesign(ForgeWeaponKind.Sword);
            int col = sword.Width / 2;
            sword.TryPlace(col, 4, ForgeLayer.Middle, ForgeMaterial.Steel);
            sword.TryPlace(col, 6, ForgeLayer.Middle, ForgeMaterial.Steel);  // A gap at row 5.

            var item = sword.ToItemDefinition();
            return item.Category == ItemCategory.Weapon && item.Archetype == Archetype.Sword
                && Near(item.Stat(StatKind.Damage), sword.ComputeDamage(), 0.01f)
                && Near(item.Stat(StatKind.Durability), sword.ComputeDurability(), 0.01f)
                && item.Forge != null && item.Forge.Cells.Count == sword.BlockCount();
        }
        /// <summary>
        /// A fresh folder named with a new Guid under the temp path isolates this run from others.
        /// The finally block deletes the folder whether the check passes, fails or throws.
        /// </summary>
        internal bool SecondItemSavesUnderOwnId()
        {
            // A scratch folder keeps the test off the real items file.
            var scratch = new ItemDatabase(Path.Combine(Path.GetTempPath(),
                "belnozo_selftest_items_" + Guid.NewGuid()), true);
            try
            {
                var forged = new ForgeDesign(ForgeWeaponKind.Sword);
                int col = forged.Width / 2;
                forged.TryPlace(col, 4, ForgeLayer.Middle, ForgeMaterial.Steel);
                forged.TryPlace(col, 6, ForgeLayer.Middle, ForgeMaterial.Steel);  // gap at 5
                var design = forged.ToItemDefinition();
                scratch.Save(design);

                // A second item with a copy of the same forge is saved under its own id.
                var second = ItemDefinition.NewWeapon(Archetype.Sword);
                // Clone gives the second item its own forge object, so it is saved as a separate
                // record rather than sharing the first item's forge.
                second.Forge = design.Forge.Clone();
                scratch.Save(second);

                // Reloading from disk before Find makes the check read what was actually written,
                // not only what is held in memory.
                scratch.Load();
                var back = scratch.Find(second.Id);
                return back != null && back.Forge != null && back.Forge.Width > 0 && back.Forge.Height > 0
                    && back.Forge.Cells.Count == design.Forge.Cells.Count;
            }
            finally
            {
                if (Directory.Exists(scratch.Directory)) Directory.Delete(scratch.Directory, true);
            }
        }
        /// <summary>
        /// Saves a plain sword named "New Sword" with no forge, then a forged item, then a second
        /// "New Sword" carrying a clone of the forge. A shared name must not make the last save
        /// replace the first: the ids must differ and the original must still have a null forge.
        /// </summary>
        internal bool ForgedCopyDoesNotOverwriteOriginal()
        {
            var scratch = new ItemDatabase(Path.Combine(Path.GetTempPath(),
                "belnozo_selftest_items_" + Guid.NewGuid()), true);
            try
            {
                var first = ItemDefinition.NewWeapon(Archetype.Sword);
                first.Name = "New Sword";
                scratch.Save(first);

                var forged = new ForgeDesign(ForgeWeaponKind.Sword);
                int col = forged.Width / 2;
                forged.TryPlace(col, 4, ForgeLayer.Middle, ForgeMaterial.Steel);
                forged.TryPlace(col, 6, ForgeLayer.Middle, ForgeMaterial.Steel);
                var result = forged.ToItemDefinition();
                scratch.Save(result);

                var result2 = ItemDefinition.NewWeapon(Archetype.Sword);
                result2.Name = "New Sword";
                result2.Forge = result.Forge.Clone();
                scratch.Save(result2);
                scratch.Load();

                // The original is still there under its own id, and it holds no forge.
                var original = scratch.Find(first.Id);
                var received = scratch.Find(result2.Id);
                return result2.Id != first.Id
                    && original != null && original.Forge == null
                    && received != null && received.Forge != null && received.Forge.Cells.Count > 0;
            }
            finally
            {
                // The cleanup runs even when an assertion or a save throws, so the temp folder is
                // never left behind.
                if (Directory.Exists(scratch.Directory)) Directory.Delete(scratch.Directory, true);
            }
        }
        internal bool ModelPlacesHandleAndBlade()
        {
            // The built model has the wooden core at the bottom and the steel block above it.
            var d = new ForgeDesign(ForgeWeaponKind.Sword);
            int col = d.Width / 2;
            d.TryPlace(col, 4, ForgeLayer.Middle, ForgeMaterial.Steel);
            var chunk = new Belnozo.World.Chunk(new ChunkPos(0, 0, 0));
            ForgeModelBuilder.Build(d).Invoke(chunk);

            // Centres the design in the model's x range. Since col equals Width / 2 here, the two
            // Width / 2 terms cancel and xl is simply ModelUnits / 2. Row 0 must be the wooden
            // core and row 4 the placed steel.
            int xl = ForgeModelBuilder.ModelUnits / 2 - d.Width / 2 + col;
            return chunk.Get(xl, 0, WallRise) == Belnozo.World.BlockType.ForgeWood
                && chunk.Get(xl, 4, WallRise) == Belnozo.World.BlockType.ForgeSteel;
        }
        /// <summary>
        /// Once the middle layer at a cell is filled, both the back and front layers of that cell
        /// must accept a block, checked with CanPlace and then TryPlace.
        /// </summary>
        internal bool BlocksStackAcrossLayers()
        {
            var sword = new ForgeDesign(ForgeWeaponKind.Sword);
            int col = sword.Width / 2;
            sword.TryPlace(col, 4, ForgeLayer.Middle, ForgeMaterial.Iron);

            return sword.CanPlace(col, 4, ForgeLayer.Back) && sword.TryPlace(col, 4, ForgeLayer.Back, ForgeMaterial.Iron)
                && sword.CanPlace(col, 4, ForgeLayer.Front) && sword.TryPlace(col, 4, ForgeLayer.Front, ForgeMaterial.Iron);
        }
        /// <summary>
        /// The front layer must refuse the top-left corner just as the middle layer does.
        /// </summary>
        internal bool FrontCornerRefusesPlacement()
        {
            var d = new ForgeDesign(ForgeWeaponKind.Sword);
            return !d.CanPlace(0, d.Height - 1, ForgeLayer.Front);
        }
        /// <summary>
        /// A front block resting on a middle block must fall with it and be listed in the reported
        /// cells, the same way stacked middle blocks cascade.
        /// </summary>
        internal bool RemovalCarriesLayerCells()
        {
            var d = new ForgeDesign(ForgeWeaponKind.Sword);
            int col = d.Width / 2;
            d.TryPlace(col, 4, ForgeLayer.Middle, ForgeMaterial.Iron);
            d.TryPlace(col, 4, ForgeLayer.Front, ForgeMaterial.Iron);

            // Removing the middle block takes the front block with it, and reports it.
            if (!d.TryRemove(col, 4, ForgeLayer.Middle, out var fell)) return false;
            return d.At(col, 4, ForgeLayer.Front) == null
                && fell.Contains((col, 4, ForgeLayer.Front));
        }
        /// <summary>
        /// The three steel blocks first need to give damage above 0, otherwise the comparison after
        /// thickening would not show a rise.
        /// </summary>
        internal bool ThickeningRaisesDamage()
        {
            var d = new ForgeDesign(ForgeWeaponKind.Sword);
            int col = d.Width / 2;

            d.TryPlace(col, 4, ForgeLayer.Middle, ForgeMaterial.Steel);
            d.TryPlace(col, 5, ForgeLayer.Middle, ForgeMaterial.Steel);
            d.TryPlace(col, 6, ForgeLayer.Middle, ForgeMaterial.Steel);
            float before = d.ComputeDamage();
            if (before <= 0) return false;

            // Thickening the tip with a front block raises the damage.
            d.TryPlace(col, 6, ForgeLayer.Front, ForgeMaterial.Steel);
            return d.ComputeDamage() > before;
        }
        /// <summary>
        /// The initializer leaves Layer unset, so the check relies on its default being Middle. Old
        /// single-layer cell data would then read as middle-layer cells.
        /// </summary>
        internal bool CellDataDefaultsToMiddleLayer()
        {
            return new ForgeCellData { X = 1, Y = 2, Material = ForgeMaterial.Steel }.Layer == ForgeLayer.Middle;
        }
        /// <summary>
        /// Scans every z from 0 to 31 at the block's model column and row 4, and counts the non-air
        /// voxels. Exactly three are expected, one per design layer.
        /// </summary>
        internal bool ModelFillsThreeLayers()
        {
            // A block with front and back neighbours fills three model layers.
            var d = new ForgeDesign(ForgeWeaponKind.Sword);
            int col = d.Width / 2;
            d.TryPlace(col, 4, ForgeLayer.Middle, ForgeMaterial.Iron);
            d.TryPlace(col, 4, ForgeLayer.Back, ForgeMaterial.Iron);
            d.TryPlace(col, 4, ForgeLayer.Front, ForgeMaterial.Iron);

            var chunk = new Belnozo.World.Chunk(new ChunkPos(0, 0, 0));
            ForgeModelBuilder.Build(d).Invoke(chunk);
            int xl = ForgeModelBuilder.ModelUnits / 2 - d.Width / 2 + col;
            var filled = new HashSet<int>();
            for (int z = 0; z < 32; z++)
                if (chunk.Get(xl, 4, z) != Belnozo.World.BlockType.Air) filled.Add(z);
            return filled.Count == 3;
        }
        /// <summary>
        /// The fixed seed makes the 1,500 rolls (5 tiers × 300) repeatable. Null drops are skipped
        /// and not counted as weapons.
        /// </summary>
        internal bool LootDropsMatchForgedFiles()
        {
            var db = new ItemDatabase(Paths.Items, true);
            db.Load();
            var rng = new Random(20260829);
            int weapons = 0, aboveCommon = 0;

            // Every drop of every tier must be a design the item files hold.
            for (int tier = 1; tier <= 5; tier++)
                for (int i = 0; i < 300; i++)
                {
                    // Every drop must match the stored item with the same id in archetype, slot,
                    // category, name, rarity, forge presence and every catalogued stat.
                    var drop = LootGenerator.Roll(db, tier, rng, null, null);
                    if (drop == null) continue;
                    weapons++;

                    var forged = db.Find(drop.Id);
                    if (forged == null)
                    { Console.WriteLine($"    tier {tier} dropped '{drop.Name}', which is in no file"); return false; }
                    if (drop.Archetype != forged.Archetype || drop.Slot != forged.Slot
                        || drop.Category != forged.Category || (drop.Forge == null) != (forged.Forge == null))
                    { Console.WriteLine($"    '{forged.Name}' dropped as a different design"); return false; }
                    if (drop.Name != forged.Name || drop.Rarity != forged.Rarity)
                    { Console.WriteLine($"    '{forged.Name}' ({forged.Rarity}) dropped as '{drop.Name}' ({drop.Rarity})"); return false; }

                    // The dropped stats agree with the saved design.
                    foreach (var meta in StatCatalog.Meta)
                        if (!(MathF.Abs(drop.Stat(meta.Kind) - forged.Stat(meta.Kind)) < 0.0001f))
                        { Console.WriteLine($"    '{drop.Name}' dropped with {meta.Kind} {drop.Stat(meta.Kind)}, made at {forged.Stat(meta.Kind)}"); return false; }

                    // Insert categories fail at once. Any other category is counted as above
                    // common when its stored rarity is not Common.
                    switch (drop.Category)
                    {
                        // Inserts never drop from a kill.
                        case ItemCategory.BladeInsert:
                        case ItemCategory.LeatherInsert:
                        case ItemCategory.EmbroideryInsert:
                        {
                            Console.WriteLine($"    a kill dropped a {drop.Category}: '{drop.Name}'");
                            return false;
                        }
                        default:
                            if (forged.Rarity != Rarity.Common) aboveCommon++;
                            break;
                    }
                }

            // This floor stops a vacuous pass. If every roll returned null, or nothing above
            // common ever dropped, the per-drop checks would never have run on anything that
            // matters.
            if (weapons == 0 || aboveCommon == 0)
            {
                Console.WriteLine($"    FLOOR: {weapons} drops in {5 * 300} rolls, {aboveCommon} of them made above common");
                return false;
            }
            return true;
        }
    }
}
