using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Core;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Rendering;

public static partial class WeaponEffectSelfTest
{
    /// <summary>
    /// A worn helmet popping and bursting: every moving block is the box of cells its design
    /// voxel paints, every cell of it carries the one payload, a popped block leaves by an open
    /// side facing away from its piece's middle, and the Portal offers armour the two effects.
    /// </summary>
    private static bool ArmourMovesBlockByBlock()
    {
        var fails = new List<string>();
        var worn = ArmourForgeDesign.DefaultShell(ArmourPieceKind.Helmet, ForgeMaterial.Iron);
        var pairs = new List<(EquipSlot, ArmourBlueprint)> { (EquipSlot.Head, worn) };
        var body = WornArmour.Deal(pairs).Body;
        var (effects, _) = WornArmour.EffectsByCell(pairs, new Dictionary<EquipSlot, WeaponEffect>
        {
            [EquipSlot.Head] = WeaponEffect.PopBlocks | WeaponEffect.Burst,
        });
        var blocks = WornArmour.BlocksFor(body, 0, effects);
        if (blocks == null || blocks.Count == 0)
        { fails.Add("FLOOR: a helmet wearing POP BLOCKS and BURST has no moving block"); return Lines(fails); }

        // each worn cell's box, by the corner it starts at
        var boxes = new Dictionary<(int, int, int), (int X, int Y, int Z)>();
        foreach (var (x, y, z, _) in body)
        {
            var (x0, _, y0, _, z0, _) = ModelLibrary.DesignVoxelBox(x, y, z);
            boxes[(x0, Math.Max(0, y0), z0)] = (x, y, z);
        }
        var solid = body.Select(c => WornArmour.FromDesign(c.X, c.Y, c.Z)).ToHashSet();

        int notABox = 0, split = 0, inward = 0, shut = 0, popping = 0;
        foreach (var block in blocks.All)
        {
            var low = (block.Cells.Min(c => c.X), block.Cells.Min(c => c.Y), block.Cells.Min(c => c.Z));
            if (!boxes.TryGetValue(low, out var cell)) { notABox++; continue; }
            var (x0, x1, y0, y1, z0, z1) = ModelLibrary.DesignVoxelBox(cell.X, cell.Y, cell.Z);
            int volume = (x1 - x0 + 1) * (y1 - Math.Max(0, y0) + 1) * (z1 - z0 + 1);
            if (block.Cells.Length != volume || block.Cells.Distinct().Count() != volume) notABox++;

            // one block, one payload: the whole box moves as one
            uint payload = blocks.PayloadAt(block.Cells[0].X, block.Cells[0].Y, block.Cells[0].Z);
            if (payload == 0 || block.Cells.Any(c => blocks.PayloadAt(c.X, c.Y, c.Z) != payload)) split++;

            if (block.PopFace < 0) continue;
            popping++;
            var n = ModelBlocks.Normals[block.PopFace];
            var (fx, fy, fz) = WornArmour.FromDesign(cell.X, cell.Y, cell.Z);
            if (solid.Contains((fx + (int)n.X, fy + (int)n.Y, fz + (int)n.Z))) shut++;
            var centroid = effects[(cell.X, cell.Y, cell.Z)].Centroid;
            var wander = new Vector3(cell.Z - centroid.Z, cell.Y - centroid.Y, cell.X - centroid.X);
            if (Vector3.Dot(n, wander) < -1e-4f) inward++;
        }

        if (notABox > 0) fails.Add($"{notABox} of {blocks.Count} worn blocks are not the box of cells their voxel paints");
        if (split > 0) fails.Add($"{split} worn blocks carry more than one payload - they would come apart as they move");
        if (popping == 0) fails.Add("no worn block pops");
        if (shut > 0) fails.Add($"{shut} worn blocks pop through a side another block of armour stands on");
        if (inward > 0) fails.Add($"{inward} worn blocks pop into the body rather than off it");

        // the Portal's offer for armour: POP BLOCKS and BURST, not BREAK APART
        var armour = ItemDefinition.NewWeapon(Archetype.Sword);
        armour.Category = ItemCategory.Armour;
        if (!WeaponEffects.OfferedFor(armour).SequenceEqual(new[] { WeaponEffect.PopBlocks, WeaponEffect.Burst }))
            fails.Add("armour is offered " + string.Join(", ", WeaponEffects.OfferedFor(armour)) + ", not POP BLOCKS and BURST");

        Console.WriteLine($"    a worn helmet: {blocks.Count} blocks, each its voxel's box moving as one, {popping} popping off the body");
        return Lines(fails);
    }
}
