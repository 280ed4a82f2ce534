using Belnozo.Core;
using Belnozo.Items;
using Belnozo.World;
using Silk.NET.OpenGL;
using System.Numerics;

namespace Belnozo.Rendering;

/// <summary>The avatar's worn armour as three <see cref="VoxelModel"/>s — the body and each leg — built from the blueprints of the pieces in the armour slots and tinted by their materials. Without GL the models are built headless, so tests can measure the cells.</summary>
public sealed class WornArmour : IDisposable {
    /// <summary>The armour slots, in the order their pieces are laid down.</summary>
    private static readonly EquipSlot[] ArmourSlots = [EquipSlot.Head, EquipSlot.Chest, EquipSlot.Legs, EquipSlot.Feet];

    /// <summary>What a piece moves with: the body, or the legs and their gait.</summary>
    private enum Attachment { Body, Legs }

    private static Attachment AttachmentFor(EquipSlot slot) => slot is EquipSlot.Legs or EquipSlot.Feet ? Attachment.Legs : Attachment.Body;

    /// <summary>The lift applied when painting and boxing the leg models' cells.</summary>
    public static readonly int LegLift = -ModelLibrary.DesignRowFloor(-4);

    /// <summary>Each kind's blueprint in each material, built once — thereafter a repaint is a lookup, not a grid dig.</summary>
    private static readonly Dictionary<(ArmourPieceKind, ForgeMaterial), ArmourBlueprint> DefaultShells = [];

    /// <summary>A design cell's coordinates with X and Z swapped, the axis order the outward-face test works in.</summary>
    internal static (int X, int Y, int Z) FromDesign(int designX, int designY, int designZ) => (designZ, designY, designX);

    public VoxelModel? Body { get; private set; }
    public VoxelModel? LegLeft { get; private set; }
    public VoxelModel? LegRight { get; private set; }

    /// <summary>What each slot held at the last rebuild: its item, by reference, and that item's visual effect.</summary>
    private readonly Dictionary<EquipSlot, (ItemDefinition? Item, WeaponEffect Effect)> _built = [];

    /// <summary>GL-bound; left null to measure the cells without one.</summary>
    private readonly GL? _gl;

    public WornArmour(GL gl) => _gl = gl;

    /// <summary>Rebuilds the armour models when any slot's item or effect has changed since the last rebuild.</summary>
    public void Refresh(Equipment equipment) {
        // Nothing is rebuilt unless a slot's item reference or effect differs, so calling this
        // every frame costs only the comparison.
        if (!HasChanged(equipment)) return;
        // Record what was built, EMPTY slots included: an emptied slot is a change to note, not a piece that never existed.
        foreach (EquipSlot slot in ArmourSlots) _built[slot] = (equipment.Get(slot), equipment.Get(slot)?.VisualEffect ?? WeaponEffect.None);
        Rebuild(equipment);
    }

    /// <summary>Whether any slot holds a different item, or an item with a different visual effect, than at the last rebuild.</summary>
    private bool HasChanged(Equipment equipment) {
        foreach (EquipSlot slot in ArmourSlots) {
            // A slot never recorded yields a default entry (null item, default effect), so an
            // empty slot matches on the first call and only a filled slot forces the first build.
            _built.TryGetValue(slot, out var built);
            // Items are compared by reference, not by value: a different instance of an equal
            // definition still counts as a change and triggers a rebuild.
            if (!ReferenceEquals(built.Item, equipment.Get(slot)) || built.Effect != (equipment.Get(slot)?.VisualEffect ?? WeaponEffect.None)) return true;
        }
        return false;
    }

    private void Rebuild(Equipment equipment) {
        // The old models are disposed and cleared before anything is built, so an attachment left
        // with no cells stays null rather than keeping a stale model.
        Body?.Dispose(); LegLeft?.Dispose(); LegRight?.Dispose(); Body = LegLeft = LegRight = null;
        List<(EquipSlot Slot, ArmourBlueprint Blueprint)> worn = [];
        var effects = new Dictionary<EquipSlot, WeaponEffect>();
        foreach (EquipSlot slot in ArmourSlots) {
            ItemDefinition? item = equipment.Get(slot);
            if (item == null) continue;
            // An item's own blueprint wins; without one the slot's default shell is used, and a
            // slot with no matching kind contributes nothing.
            ArmourBlueprint? shell = item.ArmourForge ?? DefaultShellFor(item, slot);
            if (shell == null) continue;
            worn.Add((slot, shell));
            effects[slot] = item.VisualEffect;
        }
        // Deal settles which cells each model keeps, and the effect maps are looked up by those
        // same cell coordinates when the blocks are built.
        var (body, left, right) = Deal(worn);
        var (bodyEffects, legEffects) = EffectsByCell(worn, effects);
        Body = Build(body, 0, bodyEffects);
        // Both legs share one effect map, because a leg piece's cells are only split into sides
        // inside Deal.
        LegLeft = Build(left, LegLift, legEffects);
        LegRight = Build(right, LegLift, legEffects);
    }

    /// <summary>The cells of every worn piece with a pop or burst effect, keyed by cell and split between body and legs; each carries its piece's effect and the centroid of that piece's cells.</summary>
    internal static (Dictionary<(int X, int Y, int Z), (WeaponEffect Effect, Vector3 Centroid)> Body, Dictionary<(int X, int Y, int Z), (WeaponEffect Effect, Vector3 Centroid)> Legs) EffectsByCell(
        IEnumerable<(EquipSlot Slot, ArmourBlueprint Blueprint)> worn, IReadOnlyDictionary<EquipSlot, WeaponEffect> effects) {
        var body = new Dictionary<(int, int, int), (WeaponEffect, Vector3)>();
        var legs = new Dictionary<(int, int, int), (WeaponEffect, Vector3)>();
        foreach ((EquipSlot slot, ArmourBlueprint shell) in worn) {
            WeaponEffect effect = effects.GetValueOrDefault(slot);
            // Only pop and burst effects move cells; a piece with no cells is skipped, which also
            // prevents dividing by zero when the centroid is taken.
            if ((effect & (WeaponEffect.PopBlocks | WeaponEffect.Burst)) == 0 || shell.Cells.Count == 0) continue;
            // The centroid is the plain mean of the cell coordinates, so for cells at X = 0 and X
            // = 2 it sits at X = 1.
            Vector3 centroid = shell.Cells.Aggregate(Vector3.Zero, (sum, c) => sum + new Vector3(c.X, c.Y, c.Z)) / shell.Cells.Count;
            var target = RidesTheLegs(slot) ? legs : body;
            // When two pieces share a cell, the piece later in slot order overwrites the earlier
            // one's effect and centroid.
            foreach (ArmourCellData cell in shell.Cells) target[(cell.X, cell.Y, cell.Z)] = (effect, centroid);
        }
        return (body, legs);
    }

    /// <summary>Splits the worn cells into the body, left-leg and right-leg sets, each with its material's block. A leg piece's cell that a body piece already holds is left out.</summary>
    internal static (List<(int X, int Y, int Z, BlockType Block)> Body, List<(int X, int Y, int Z, BlockType Block)> Left, List<(int X, int Y, int Z, BlockType Block)> Right) Deal(
        IEnumerable<(EquipSlot Slot, ArmourBlueprint Blueprint)> worn) {
        var body = new List<(int X, int Y, int Z, BlockType Block)>();
        var left = new List<(int X, int Y, int Z, BlockType Block)>();
        var right = new List<(int X, int Y, int Z, BlockType Block)>();
        var pieces = worn.ToList();
        var bodyBlocks = new HashSet<(int X, int Y, int Z)>();
        // The body pieces are laid down first so their cells are known before any leg cell is
        // placed.
        foreach ((EquipSlot slot, ArmourBlueprint shell) in pieces) {
            if (RidesTheLegs(slot)) continue;
            foreach (ArmourCellData cell in shell.Cells) {
                body.Add((cell.X, cell.Y, cell.Z, ForgeMaterials.Get(cell.Material).Block));
                bodyBlocks.Add((cell.X, cell.Y, cell.Z));
            }
        }
        foreach ((EquipSlot slot, ArmourBlueprint shell) in pieces) {
            if (!RidesTheLegs(slot)) continue;
            foreach (ArmourCellData cell in shell.Cells) {
                // A cell a body piece already fills is dropped from the legs, so the same position
                // is never painted twice across models.
                if (bodyBlocks.Contains((cell.X, cell.Y, cell.Z))) continue;
                var block = (cell.X, cell.Y, cell.Z, ForgeMaterials.Get(cell.Material).Block);
                (ArmourForgeDesign.SideOf(ArmourPieceKind.Legs, cell) == ArmourSide.Right ? right : left).Add(block);
            }
        }
        return (body, left, right);
    }

    /// <summary>Whether a slot's piece moves with the legs rather than the body.</summary>
    internal static bool RidesTheLegs(EquipSlot slot) => AttachmentFor(slot) == Attachment.Legs;

    private static ArmourPieceKind? KindFor(EquipSlot slot) => slot switch {
        EquipSlot.Head => ArmourPieceKind.Helmet,
        EquipSlot.Chest => ArmourPieceKind.Chest,
        EquipSlot.Legs => ArmourPieceKind.Legs,
        EquipSlot.Feet => ArmourPieceKind.Boots,
        _ => null,
    };

    /// <summary>A default blueprint for an item worn without one of its own, dressed to its slot and made of the material nearest the item's primary colour. Built once per (kind, material).</summary>
    internal static ArmourBlueprint? DefaultShellFor(ItemDefinition item, EquipSlot slot) {
        if (KindFor(slot) is not ArmourPieceKind kind) return null;
        var material = NearestMaterial(SceneRenderer.ParseHex(item.Visual.Primary));
        var key = (kind, material);
        // The cache is static and unsynchronised, so the shell built for a (kind, material) pair
        // is shared by every instance on later calls.
        if (!DefaultShells.TryGetValue(key, out var shell)) DefaultShells[key] = shell = ArmourForgeDesign.DefaultShell(kind, material);
        return shell;
    }

    /// <summary>The forge material whose swatch sits nearest a colour. Ores aren't counted; leather when nothing is nearer.</summary>
    private static ForgeMaterial NearestMaterial(Vector3 colour) {
        ForgeMaterial nearest = ForgeMaterial.Leather;
        float best = float.MaxValue;
        foreach (ForgeMaterialInfo info in ForgeMaterials.All) {
            if (ForgeMaterials.IsOre(info.Material)) continue;
            float distance = (SceneRenderer.ParseHex(info.SwatchHex) - colour).LengthSquared();
            // The comparison is strict, so a tie keeps the earlier material in ForgeMaterials.All
            // order.
            if (distance >= best) continue;
            best = distance;
            nearest = info.Material;
        }
        return nearest;
    }

    /// <summary>One attachment's cells as a model — null when there are none. Without GL the model is built headless; when any cell pops or bursts, the model carries that motion and bakes its payload.</summary>
    private VoxelModel? Build(
        List<(int X, int Y, int Z, BlockType Block)> cells, int yLift,
        IReadOnlyDictionary<(int X, int Y, int Z), (WeaponEffect Effect, Vector3 Centroid)> moves) {
        // An attachment with no cells yields no model, and callers must allow for a null Body or
        // leg.
        if (cells.Count == 0) return null;
        // The cells are copied so the painting closure does not follow later changes to the
        // caller's list.
        var kept = cells.ToArray();
        void Paint(MicroCanvas canvas) {
            foreach ((int x, int y, int z, BlockType block) in kept) ModelLibrary.PaintDesignVoxel(canvas, x, y, z, block, yLift);
        }
        if (_gl == null) {
            // The headless path skips effect motion entirely and only bakes the painted cells.
            var headless = VoxelModel.Headless(VoxelModel.Bake(Paint, 2, 2, 2), ModelLibrary.PlayerUnits, Player.Height);
            headless.Shines = true;
            return headless;
        }
        var blocks = BlocksFor(cells, yLift, moves);
        // A motion is attached only when at least one block moves and WeaponMotion accepts them;
        // otherwise a plain static model is built.
        if (blocks != null && WeaponMotion.Of(null, blocks) is WeaponMotion family) {
            var baked = VoxelModel.Bake(Paint, 2, 2, 2, parallel: false, loose: true, family.Payload);
            return new VoxelModel(_gl, baked, ModelLibrary.PlayerUnits, Player.Height) { Shines = true, Motion = family };
        }
        return new VoxelModel(_gl, Paint, 2, 2, 2, ModelLibrary.PlayerUnits, Player.Height) { Shines = true };
    }

    /// <summary>The cells with a pop or burst effect as model blocks, or null when there are none. Each block's room is its cell's design voxel box, and its offset runs from its piece's centroid.</summary>
    internal static ModelBlocks? BlocksFor(
        IReadOnlyList<(int X, int Y, int Z, BlockType Block)> cells, int yLift, IReadOnlyDictionary<(int X, int Y, int Z), (WeaponEffect Effect, Vector3 Centroid)> moves) {
        if (moves.Count == 0) return null;
        // The occupied cells in the outward-face test's axis order.
        var air = cells.Select(c => FromDesign(c.X, c.Y, c.Z)).ToHashSet();
        var blocks = new List<ModelBlocks.Block>();
        // Distinct stops a cell listed twice from producing two moving blocks.
        foreach ((int x, int y, int z) in cells.Select(c => (c.X, c.Y, c.Z)).Distinct()) {
            if (!moves.TryGetValue((x, y, z), out var move)) continue;
            bool popped = (move.Effect & WeaponEffect.PopBlocks) != 0, bursts = (move.Effect & WeaponEffect.Burst) != 0;
            if (!popped && !bursts) continue;
            var (x0, x1, y0, y1, z0, z1) = ModelLibrary.DesignVoxelBox(x, y, z, yLift);
            // The room starts no lower than the soles (design row 0).
            var room = new List<(int, int, int)>();
            // The lower bound is clamped to 0, so a voxel box lying wholly below the soles leaves
            // the room empty and is skipped.
            for (int designY = Math.Max(0, y0); designY <= y1; designY++)
                for (int designZ = z0; designZ <= z1; designZ++)
                    for (int designX = x0; designX <= x1; designX++) room.Add((designX, designY, designZ));
            if (room.Count == 0) continue;
            // This is the midpoint of the clamped box in cell-edge units; for x0 = 0 and x1 = 1
            // the centre X is (0 + 1 + 1) / 2 = 1.
            var centre = new Vector3(x0 + x1 + 1f, Math.Max(0, y0) + y1 + 1f, z0 + z1 + 1f) / 2;
            // The offset is built with X and Z swapped to match the outward-face test's axis
            // order, like the occupied-cell set above.
            var wanderVector = new Vector3(z - move.Centroid.Z, y - move.Centroid.Y, x - move.Centroid.X);
            // Only popping blocks get an outward face; -1 marks a block with none.
            int floor = popped ? ModelBlocks.OutwardFace(air.Contains, (z, y, x), wanderVector) : -1;
            blocks.Add(new(centre, room.ToArray(), floor, bursts));
        }
        return blocks.Count == 0 ? null : new(blocks, ModelLibrary.DesignVoxelUnits);
    }

    public void Dispose() {
        Body?.Dispose(); LegLeft?.Dispose(); LegRight?.Dispose();
    }
}
