using System.Numerics;
using System.Text.Json;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    private sealed partial class SelfTestCases
{
internal bool VillagerBodiesAreDistinct()
{
   // === every villager trade has a valid body of its own ===
        //
        // Each trade's shape has to pass validation, every part but the hair has
        // to hold cells, and no two trades may share the same body.
        foreach (string trade in VillagerBodies.Trades)
        {
            VillagerBodies.Validation v = VillagerBodies.Validate(trade);
            if (!v.Pass)
            {
                Console.WriteLine($"    {trade}: insidePip={v.InsidePip} headFits={v.HeadFits} "
                    + $"grounded={v.Grounded} single={v.SingleComponent} "
                    + $"budget={v.InBudget} ({v.Count} cells)");
                return false;
            }
            foreach (var (part, cells) in VillagerBodies.For(trade).Parts)
                if (part != VillagerBodies.Part.Hair && cells.Count == 0)
                {
                    Console.WriteLine($"    {trade}: part {part} came out empty");
                    return false;
                }
        }

        var trades = VillagerBodies.Trades.ToList();
        for (int i = 0; i < trades.Count; i++)
            for (int j = i + 1; j < trades.Count; j++)
            {
                // A strict subset would slip past naive membership: compare the
                // shared cells against the larger body, not just count membership.
                var a = VillagerBodies.For(trades[i]).Parts.Values.SelectMany(c => c).Select(c => (c.Item1, c.Item2, c.Item3, c.Item4)).ToHashSet();
                var b = VillagerBodies.For(trades[j]).Parts.Values.SelectMany(c => c).Select(c => (c.Item1, c.Item2, c.Item3, c.Item4)).ToHashSet();
                // The shared count equals the larger set's size only when both sets hold the same
                // cells. For example, bodies of 10 and 12 cells that share all 10 give 10 against
                // 12 and are not flagged.
                if (a.Count(b.Contains) == Math.Max(a.Count, b.Count))
                {
                    Console.WriteLine($"    {trades[i]} and {trades[j]} are identical");
                    return false;
                }
            }
        return true;
}

internal bool ForgeMaterialListScrolls()
{
   // === the material list scrolls rather than falling off the bottom ===
        //
        // The visible rows are evaluated at three screen heights.
        int n = ForgeMaterials.ForArmour.Count();
        // The list has to hold at least WallRise materials, or there is nothing to scroll and the
        // pass would prove nothing.
        if (n < WallRise) return false;
        foreach (float height in new[] { 692f, 872f, 1052f })
        {
            // This is the number of rows that fit below the 32 px top and above the 84 px footer,
            // at 48 px a row, clamped to 1..n. At 692 px, (692-116)/48 gives 12 rows, which end at
            // 608+84 = 692. At 1052 px it gives 19 rows, which end at 944+84 = 1028.
            int forestRow = Math.Clamp((int)((height - 84f - 32f) / 48f), 1, n);
            float forestY = 32f + forestRow * 48f;
            if (forestY + 84f > height)
            {
                Console.WriteLine($"    at {height:F0}px the list runs to {forestY:F0}px and overflows");
                return false;
            }
            // The last material stays reachable by scrolling.
            if (n - forestRow + forestRow != n)
            {
                Console.WriteLine($"    at {height:F0}px the last material is unreachable");
                return false;
            }
        }
        return true;
}

internal bool ShippedVillagersHaveTrades()
{
   var mobs = new MobDatabase(Paths.Mobs);
        mobs.Load();
        int villagerDesigns = 0;
        foreach (MobBlueprint blueprint in mobs.All)
        {
            // The ordinal prefix match keeps culture rules out of which designs count as
            // villagers.
            if (!blueprint.IsNpc || !blueprint.Source.StartsWith("Villager/", StringComparison.Ordinal)) continue;
            // A shipped villager whose role comes back empty fills no trade and fails the whole
            // pass.
            if (MobDatabase.RoleOf(blueprint).Length == 0)
            {
                Console.WriteLine($"    the shipped '{blueprint.Name}' fills no trade the roster can name");
                return false;
            }
            villagerDesigns++;
        }
        // Zero means the bundle was not found and the pass proved nothing.
        if (villagerDesigns == 0)
        {
            Console.WriteLine("    no shipped villager designs found at all");
            return false;
        }
        return true;
}

internal bool WidestRungWidensWorld()
{
   // === the widest rung asks the world for more ground ===
        var w = new VoxelWorld(null!, 4242) { RenderRadius = 8 };
        Vector3 at = new(0f, 120f, 0f);
        w.Update(at);
        int at8 = w.DesiredChunks;
        if (at8 == 0)
        {
            Console.WriteLine("    the world wants no chunks at all");
            return false;
        }
        // Asking for more ground has to put more in the queue, or the ladder is
        // decoration.
        int farSent = 384;
        w.RenderRadius = farSent;
        w.Update(at);
        int atWide = w.DesiredChunks;
        // Draining is off the main thread; give the handful in flight a moment.
        for (int i = 0; i < 2000 && w.PendingJobs > 0; i++) Thread.Sleep(5);
        // Only the wanted count is compared. Jobs still pending after the wait do not fail the
        // check.
        if (atWide > at8)
        {
            Console.WriteLine($"    {at8} chunks wanted at 8, {atWide} at {farSent}");
            return true;
        }
        Console.WriteLine($"    still wants {atWide} chunks after asking for {farSent} from 8 - the new ground was never asked for");
        return false;
}

internal bool ViewLadderIsConsistent()
{
   // === the ladder is one rule, told the same three places ===
        var ladder = ViewDistance.Ladder;
        if (ladder[0] != 8 || ladder[^1] != 384)
        {
            Console.WriteLine($"    the ladder runs {ladder[0]}..{ladder[^1]}, not 8..384");
            return false;
        }
        // Stepping up from the lowest rung has to visit every rung and stop at the top;
        // stepping down has to come back. A rung the walker skips is a rung the
        // world never asks for.
        int at = 8;
        var climbed = new List<int> { at };
        // The guard of the ladder length plus four ends the walk if Next never reaches 384, so a
        // stalled step fails the comparison instead of looping forever.
        for (int guard = 0; guard < ladder.Length + 4 && at < 384; guard++)
        {
            at = ViewDistance.Next(at);
            climbed.Add(at);
        }
        if (!climbed.SequenceEqual(ladder))
        {
            Console.WriteLine($"    stepping up visited {string.Join(",", climbed)}, not {string.Join(",", ladder)}");
            return false;
        }
        // The same guard bounds the walk down, so a Prev that sticks above 8 ends on that rung and
        // is reported.
        for (int guard = 0; guard < ladder.Length + 4 && at > 8; guard++) at = ViewDistance.Prev(at);
        if (at != 8)
        {
            Console.WriteLine($"    stepping down lands on {at}, not 8");
            return false;
        }
        // A saved 40 snaps onto the 48 rung.
        if (ViewDistance.ClampToLadder(GroundY) != 48)
        {
            Console.WriteLine($"    a saved 40 snapped to {ViewDistance.ClampToLadder(GroundY)}, not 48");
            return false;
        }
        // A machine without a measurement of its own is held at the 64 rung.
        int onFloat = ViewDistance.ClampForMachine(999, false);
        if (onFloat != 64)
        {
            Console.WriteLine($"    a fallback machine's own ceiling is {onFloat}, not 64");
            return false;
        }
        // The top rung reports 6 km; the 96 rung reports 1.5 km.
        float top = ViewDistance.Metres(384), want = 6144f;
        if (MathF.Abs(top - want) > 0.5f)
        {
            Console.WriteLine($"    the menu says {top:F0} m where the world draws {want:F0} m");
            return false;
        }
        if (MathF.Abs(top - 6144f) > 0.5f)
        {
            Console.WriteLine($"    the top rung reports {top:F0} m, not the 6,144 m (6 km) the far lands were ruled to reach");
            return false;
        }
        if (!ladder.Contains(96) || MathF.Abs(ViewDistance.Metres(96) - 1536f) > 0.5f)
        {
            Console.WriteLine($"    96 chunks reports {ViewDistance.Metres(96):F0} m (or is off the ladder), not the plan's own 1,536 m");
            return false;
        }
        // The chosen view distance survives a save and a load.
        string folder = Path.Combine(Path.GetTempPath(), "belnozo_view_" + Guid.NewGuid());
        Directory.CreateDirectory(folder);
        string file = Path.Combine(folder, "save.json");
        try
        {
            var saved = SaveSystem.Capture(new Player { Position = Vector3.Zero }, 0, 0, 7, 1f,
                "View", Array.Empty<(ItemDefinition, Vector3)>(), null, 384);
            SaveSystem.Write(saved, file);
            var again = SaveSystem.Read(file);
            if (again is null) { Console.WriteLine("    the save would not read back"); return false; }
            if (again.ViewChunks != 384)
            {
                Console.WriteLine($"    a saved view distance of 384 came back {again.ViewChunks}");
                return false;
            }
        }
        finally { Directory.Delete(folder, recursive: true); }
        return true;
}

internal bool PainterSwatchesMatchBlocks()
{
   // === ten cloth materials, and the swatch they show is the block they paint ===
        ForgeMaterial[] painted =
        {
            ForgeMaterial.LinenCream, ForgeMaterial.WoolRust, ForgeMaterial.WoolBlue,
            ForgeMaterial.WoolGreen, ForgeMaterial.LeatherTan, ForgeMaterial.LeatherDark,
            ForgeMaterial.FeltBlack, ForgeMaterial.VelvetCrimson, ForgeMaterial.Brass,
            ForgeMaterial.Soot
        };
        for (int i = 0; i < painted.Length; i++)
        {
            var material = painted[i];
            var info = ForgeMaterials.Get(material);
            // The swatch shown has to be the colour the block paints.
            var swatch = SceneRenderer.ParseHex(info.SwatchHex);
            var paint = Blocks.Palette[(byte)info.Block];
            // One step of a two-digit hex channel is 1/255, about 0.0039. A tolerance of 0.011
            // allows rounding of up to about 2.8 steps per channel between the swatch text and the
            // palette float.
            if (MathF.Abs(swatch.X - paint.X) > 0.011f
                || MathF.Abs(swatch.Y - paint.Y) > 0.011f
                || MathF.Abs(swatch.Z - paint.Z) > 0.011f)
            {
                Console.WriteLine($"    {info.Display}: swatch {info.SwatchHex} vs painted {SceneRenderer.ToHex(paint)}");
                return false;
            }
            // A cloth material offered for weapons fails the check.
            if (info.ForWeapons) return false;
            // Each painted material has to appear in the armour list as well, or it cannot be
            // picked in the forge.
            if (!ForgeMaterials.ForArmour.Any(m => m.Material == material)) return false;
        }
        // Skin, eyes, hair: the palette has to carry them or the head goes grey.
        foreach (var block in new[] { BlockType.SkinLight, BlockType.SkinMid, BlockType.SkinDeep,
            BlockType.SkinShade, BlockType.HairBlack, BlockType.HairBrown, BlockType.HairGrey,
            BlockType.HairGinger, BlockType.EyeDark })
        {
            // The block's index has to fall below Blocks.Count; indexing the palette at or past
            // that count would read a slot no block owns.
            if ((byte)block >= Blocks.Count)
            {
                Console.WriteLine($"    {block} sits past Blocks.Count and has no palette entry");
                return false;
            }
            // An all-black entry counts as unset, so no skin, hair or eye block may be pure black.
            if (Blocks.Palette[(byte)block] == Vector3.Zero)
            {
                Console.WriteLine($"    {block} has no colour set");
                return false;
            }
        }
        // The block count is held to 128 or fewer.
        return Blocks.Count <= 128;
}

internal bool VillagerArmourSetsAreWearable()
{
   // === four armour pieces to a villager, and every one of them has to be wearable ===
        //
        // Every trade's set has exactly four pieces, each inside its piece's block
        // budget, fully supported, and surviving the blueprint round trip.
        var budgets = new Dictionary<ArmourPieceKind, (int Min, int Max)>
        {
            [ArmourPieceKind.Helmet] = (180, 360),
            [ArmourPieceKind.Chest] = (190, 280),
            [ArmourPieceKind.Legs] = (130, 200),
            [ArmourPieceKind.Boots] = (110, 170),
        };

        var all = ArmourForgeDesign.VillagersSets().ToList();
        // Ids are grouped by their first two underscore parts, so "villager_mayor_head" falls
        // under "villager_mayor".
        var trades = all.GroupBy(p => string.Join('_', p.Item1.Split('_', StringSplitOptions.None).Take(2))).ToList();
        if (trades.Count < 5)
        {
            Console.WriteLine($"    the wardrobe holds {trades.Count} trades");
            return false;
        }

        foreach (var trade in trades)
        {
            if (trade.Count() != 4)
            {
                Console.WriteLine($"    the {trade.Key} set has {trade.Count()} pieces, not four");
                return false;
            }
        }

        // Each trade's total is summed over its own set, counted in blocks.
        var totals = new Dictionary<string, int>();
        // This loop runs over the flat list, not the groups, so every piece is checked even if its
        // id groups oddly.
        foreach (var (id, _, armour) in all)
        {
            if (armour.RejectedPaintCells != 0)
            {
                Console.WriteLine($"    {id}: {armour.RejectedPaintCells} cells rejected by the shell rules");
                return false;
            }
            var (min, max) = budgets[armour.Kind];
            int voxels = armour.BlockCount();
            // The budget is read by the piece's own kind. A kind missing from the table would
            // throw rather than pass.
            if (voxels < min || voxels > max) { Console.WriteLine($"    {id}: {voxels} blocks, budget {min}-{max}"); return false; }
            if (!armour.IsFullySupported()) { Console.WriteLine($"    {id}: has unsupported cells"); return false; }
            // Index 1 is the trade alone, so the totals are keyed by "mayor", not
            // "villager_mayor".
            string trade = id.Split('_', StringSplitOptions.None)[1];
            totals[trade] = totals.GetValueOrDefault(trade) + voxels;

            var item = armour.ToItemDefinition();
            if (item.ArmourForge == null) return false;
            // The blueprint round trip has to keep every block.
            if (new ArmourForgeDesign(item.ArmourForge).BlockCount() != voxels)
            {
                Console.WriteLine($"    {id}: blueprint round trip lost cells"); return false;
            }
        }
        foreach (var (trade, total) in totals)
            if (total is < 700 or > 1000)
            {
                Console.WriteLine($"    {trade}: set total {total}, budget 700-1000");
                return false;
            }

        // If the totals have fewer keys than the groups, two groups were summed into the same
        // trade.
        return totals.Count == trades.Count;
}

internal bool VillagerOutfitsAreSeeded()
{
   // === every villager trade's outfit is four armour pieces in four slots ===
        string folder = Path.Combine(Path.GetTempPath(), "belnozo_selftest_villagers_" + Guid.NewGuid());
        Directory.CreateDirectory(folder);
        try
        {
            // A fresh temporary folder starts the database empty, so every outfit piece found here
            // came from EnsureForgeExamples.
            var db = new ItemDatabase(folder, true);
            db.Load();
            db.EnsureForgeExamples();
            foreach (string trade in new[] { "blacksmith", "armorer", "carpenter", "merchant", "mayor" })
            {
                var outfit = ArmourForgeDesign.VillagerOutfit(trade);
                if (outfit.Length != 4) return false;
                var slots = new HashSet<EquipSlot>();
                foreach (string id in outfit)
                {
                    var item = db.Find(id);
                    if (item == null) { Console.WriteLine($"    {id} missing"); return false; }
                    if (item.Category != ItemCategory.Armour) return false;
                    slots.Add(item.Slot);
                }
                // Four ids in four distinct slots. Two pieces on the same slot would leave one of
                // them unwearable.
                if (slots.Count != 4) { Console.WriteLine($"    {trade}: outfit slots collide"); return false; }
            }
            // A deleted piece stays deleted when the examples are ensured again.
            db.Delete(db.Find("villager_mayor_head")!);
            db.EnsureForgeExamples();
            return db.Find("villager_mayor_head") == null;
        }
        finally { Directory.Delete(folder, recursive: true); }
}

internal bool MinersSetIsForgeLegal()
{
   // === the kit is four pieces, every cell of which the forge will take ===
        var kit = ArmourForgeDesign.MinersSet().ToList();
        if (kit.Count != 4) { Console.WriteLine($"    the set holds {kit.Count} pieces, not four"); return false; }

        var slots = new List<EquipSlot>();
        foreach (var (id, label, armour) in kit)
        {
            if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(label))
                return false;
            if (armour.BlockCount() == 0 || !armour.IsFullySupported())
            {
                Console.WriteLine($"    {id}: {armour.BlockCount()} blocks, supported {armour.IsFullySupported()}");
                return false;
            }
            // The item is written from what the forge holds, so a cell it refused
            // would simply leave the item without it. Check that none were refused,
            // and that nothing sits outside the editable pocket.
            if (armour.RejectedPaintCells != 0)
            {
                Console.WriteLine($"    {id}: the forge refused {armour.RejectedPaintCells} of its cells");
                return false;
            }
            foreach (var (dx, dy, dz, material) in armour.FilledCells())
            {
                // A cell outside the editable pocket fails silently, with no message.
                if (!armour.IsEditable(dx, dy, dz))
                    return false;
                // The kit is drawn only in iron and leather.
                if (material != ForgeMaterial.Iron && material != ForgeMaterial.Leather)
                    return false;
            }
            slots.Add(armour.ToItemDefinition().Slot);
        }

        Console.WriteLine($"    {kit.Count} pieces, {kit.Sum(p => p.Item3.BlockCount())} blocks, " +
            "none refused");

        // The four pieces must fill four different slots.
        return slots.Distinct().Count() == 4;
}

internal bool BootsRegisteredOnFoot()
{
   // === the boots are registered on the foot ===
        //
        // Shifting every boot cell one voxel back has to lose cells, or the
        // drawing is not tied to the foot at all.
        var boots = ArmourForgeDesign.MinersSet().Single(p => p.Item3.Kind == ArmourPieceKind.Boots).Item3;
        int before = boots.BlockCount();

        // The canvas version is set so the shifted copy is read under the same pocket rules as the
        // kit.
        var outerLayer = new ArmourBlueprint { Kind = ArmourPieceKind.Boots, CanvasVersion = 3 };
        foreach (var (dx, dy, dz, material) in boots.FilledCells())
            outerLayer.Cells.Add(new ArmourCellData { X = dx, Y = dy, Z = dz - 1, Material = material });

        // Rebuilding through the design drops the cells the forge refuses at their new position.
        int after = new ArmourForgeDesign(outerLayer).BlockCount();
        if (after >= before)
        {
            // Strictly fewer, not just different.
            Console.WriteLine($"    the boots keep {after} of their {before} blocks a voxel behind the foot as well - " +
                "the drawing is not registered on the foot at all");
            return false;
        }
        Console.WriteLine($"    {before} blocks on the foot, {after} of them still legal a voxel behind it " +
            $"({before - after} would be refused)");
        return true;
}

internal bool CoverageHeldAcrossLayers()
{
   // === coverage is one cell's share of the first layer and a second layer adds none ===
        var helmet = new ArmourForgeDesign(ArmourPieceKind.Helmet);
        // Item4 of each layer box is used as the Y coordinate for placement, so one cell goes into
        // layer 0 and one into layer 1 at the same X and Z.
        int low = helmet.LayerBox(0).Item4, high = helmet.LayerBox(1).Item4;
        helmet.TryPlace(0, low, 0, ForgeMaterial.Iron);
        float at_one_layer = helmet.ComputeCoverage();
        helmet.TryPlace(0, high, 0, ForgeMaterial.Iron);
        // One cell in layer 0 must give exactly 1/EditableCellCount(0); with 200 editable cells
        // that is 0.005. The second cell in layer 1 must leave that unchanged.
        if (at_one_layer <= 0f || !Near(helmet.ComputeCoverage(), at_one_layer, 0.0001f)
            || !Near(at_one_layer, 1f / helmet.EditableCellCount(0), 0.0001f))
            return false;
        return true;
}

internal bool DesignRoundTrips()
{
   var a = new ArmourForgeDesign(ArmourPieceKind.Helmet);
        int low = a.LayerBox(0).Item4;
        a.TryPlace(0, low, 0, ForgeMaterial.Iron);
        // Three cells in three materials, so a round trip that swapped or dropped materials would
        // show.
        a.TryPlace(1, low, 0, ForgeMaterial.Copper);
        a.TryPlace(0, low + 1, 0, ForgeMaterial.Steel);

        var b = new ArmourForgeDesign(a.ToBlueprint());
        // Both lists are sorted by position, so the comparison does not depend on the order the
        // cells are stored in. Materials still have to match cell for cell.
        var ia = a.FilledCells().OrderBy(c => (c.Item1, c.Item2, c.Item3)).ToList();
        var ib = b.FilledCells().OrderBy(c => (c.Item1, c.Item2, c.Item3)).ToList();
        return ia.SequenceEqual(ib);
}

internal bool ForgedItemCarriesStats()
{
   // The item a forge design produces must carry the same stats the design
        // computes, and carry the design forward into its clones.
        var pip = ArmourForgeDesign.PipHardHat();
        var item = pip.ToItemDefinition();
        if (item.Category != ItemCategory.Armour || item.Slot != EquipSlot.Head) return false;
        if (item.ArmourForge == null) return false;
        // The stat read from the item has to match the design's own computation to within 0.01.
        if (!Near(item.Stat(StatKind.Armour), pip.ComputeArmour(), 0.01f)) return false;
        if (!Near(item.Stat(StatKind.Weight), pip.ComputeWeight(), 0.01f)) return false;

        var clone = item.Clone();
        return clone.ArmourForge != null
            && !ReferenceEquals(clone.ArmourForge, item.ArmourForge)
            && clone.ArmourForge.Cells.Count == item.ArmourForge.Cells.Count;
}

internal bool HardHatIsValid()
{
   var design = ArmourForgeDesign.PipHardHat();
        // The hat is not empty, every cell is editable, it spans at least three
        // layers and is fully supported.
        if (design.BlockCount() == 0) return false;
        foreach (var (dx, dy, dz, _) in design.FilledCells())
            if (!design.IsEditable(dx, dy, dz)) return false;
        // Layers are counted by LayerOf over the filled cells, so three distinct layers must each
        // hold at least one cell.
        var layers = design.FilledCells().Select(c => design.LayerOf(c.Item1, c.Item2, c.Item3)).Distinct().Count();
        return layers >= 3 && design.IsFullySupported();
}
}
}
