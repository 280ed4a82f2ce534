using System.Numerics;

using Belnozo.Items;
using Belnozo.World;

using Silk.NET.OpenGL;

namespace Belnozo.Rendering;

/// <summary>
/// Turns a drawn design into a <see cref="VoxelModel"/>.
///
/// <para>Sword, axe, shield and bow cells stand upright, shifted so the design's grip column
/// sits on the model's centre; a musket lies on its side. A bow also gets its string and a
/// shield its handle.</para>
///
/// <para>This is the only place that knows what a weapon model is made of.</para>
/// </summary>
public static class ForgeModelBuilder
{
    /// <summary>The material the bow's string is built of.</summary>
    public const BlockType StringBlock = BlockType.LinenCream;

    /// <summary>
    /// The shield handle's material and the depth its bar stands at.
    /// </summary>
    public const BlockType ShieldHandleBlock = BlockType.ForgeLeather;
    /// <summary>
    /// The handle bar stands behind the back layer at z=14, with its straps filling z=12 to z=14
    /// between bar and body.
    /// </summary>
    public const int ShieldHandleTipZ = 11;

    /// <summary>
    /// The depth each layer occupies: back at z=14, middle at z=15, front at z=16.
    /// </summary>
    private static (int From, int To) LayerZRange(ForgeLayer layer) => layer switch
    {
        ForgeLayer.Back => (14, 14),
        ForgeLayer.Middle => (15, 15),
        ForgeLayer.Front => (16, 16),
        _ => (15, 15),
    };

    /// <summary>Plays <paramref name="design"/>'s cells, so the model cannot drift from the painted grid.</summary>
    public static Action<Chunk> Build(ForgeDesign design) =>
        Build(design.Kind, design.Width, design.Height, design.FilledCells(), design.StringTrim);

    /// <summary>
    /// A saved forge design.
    /// </summary>
    public static Action<Chunk> Build(ForgeBlueprint blueprint) =>
        Build(blueprint.Kind, blueprint.Width, blueprint.Height,
            blueprint.Cells.Select(c => (c.X, c.Y, c.Layer, c.Material)), blueprint.StringTrim);

    private static Action<Chunk> Build(
        ForgeWeaponKind kind, int width, int height,
        IEnumerable<(int X, int Y, ForgeLayer Layer, ForgeMaterial Material)> cells,
        int stringTrim)
    {
        // Copied now, so edits to the design after Build returns do not change what the returned
        // action draws.
        var snapshot = cells.ToArray();   // the closure must not watch the design change
        // A trim outside 0..4 is clamped; with trim 2 the string runs from row 5 up to two rows
        // below the top string row.
        int trim = Math.Clamp(stringTrim, 0, 4);

        // Bow string and shield handle are drawn before the cells, so where a painted cell lands
        // on the same voxel the cell's block is written last.
        return chunk =>
        {
            // The bow's string runs up its string column, shortened at both ends by the trim.
            if (kind == ForgeWeaponKind.Bow)
            {
                // Centres the design's width on the model and then steps to the string column;
                // this uses width/2, not the grip column used for the cells.
                int column = ModelUnits / 2 - width / 2 + ForgeDesign.BowStringColumn(width);
                var depth = LayerZRange(ForgeLayer.Middle);
                VoxelModel.Box(chunk, column, column,
                    3 + trim, ForgeDesign.BowStringTopRow(height) - trim,
                    depth.From, depth.To,
                    BlockType.LinenCream);
            }

            // The shield handle hangs along the centre spine.
            if (kind == ForgeWeaponKind.Shield)
                ShieldHandle(
                    chunk,
                    ForgeDesign.ShieldGripRows(height),
                    ModelUnits / 2);

            // Each cell fills only its layer's single depth; the layer decides z and ModelCell
            // decides x and y.
            foreach (var (x, y, layer, material) in snapshot)
            {
                BlockType block = ForgeMaterials.Get(material).Block;
                (int from, int to) = LayerZRange(layer);
                (int mx, int my) = ModelCell(kind, width, height, x, y);
                VoxelModel.Box(chunk, mx, mx, my, my, from, to, block);
            }
        };
    }

    /// <summary>
    /// The held handle: a bar at <see cref="ShieldHandleTipZ"/> reaching from one row beyond
    /// the first grip row to one row beyond the second, joined back to the body by a strap at
    /// z=12..14 at each end.
    /// </summary>
    public static void ShieldHandle(Chunk chunk, (int Top, int Bottom) gripRows, int column)
    {
        // Both ends reach one row past the grip rows, so the straps fall outside the gripped span.
        int top = gripRows.Top - 1, bottom = gripRows.Bottom + 1;
        VoxelModel.Box(chunk, column, column, top, bottom,
            ShieldHandleTipZ, ShieldHandleTipZ, BlockType.ForgeLeather);
        // The two straps join the bar back to the back layer at each end.
        VoxelModel.Box(chunk, column, column, top, top, 12, 14, BlockType.ForgeLeather);
        VoxelModel.Box(chunk, column, column, bottom, bottom, 12, 14, BlockType.ForgeLeather);
    }

    /// <summary>
    /// Where a cell stands in the model. Most weapons keep <c>y</c> and shift <c>x</c> so the
    /// grip column lands on the centre. A musket lies on its side: its rows run across the
    /// model and <c>x</c> runs up it.
    /// </summary>
    private static (int X, int Y) ModelCell(
        ForgeWeaponKind kind, int width, int height, int x, int y) => kind switch
    {
        ForgeWeaponKind.Musket => (ModelUnits / 2 - height / 2 + (height - 1 - y), x),
        _ => (ModelUnits / 2 - ForgeDesign.GripColumn(kind, width) + x, y),
    };

    /// <summary>
    /// Every blade voxel — every filled cell except the handle's own, across the depth of its
    /// layer.
    /// </summary>
    public static IEnumerable<(int X, int Y, int Z)> BladeVoxels(ForgeBlueprint blueprint)
    {
        foreach (var cell in blueprint.Cells)
        {
            // Cells the blueprint treats as the handle are left out, so only blade voxels break.
            if (ForgeDesign.IsHandleOf(blueprint, cell.X, cell.Y)) continue;

            (int mx, int my) = ModelCell(blueprint.Kind, blueprint.Width, blueprint.Height, cell.X, cell.Y);
            (int from, int to) = LayerZRange(cell.Layer);
            for (int z = from; z <= to; z++) yield return (mx, my, z);
        }
    }

    /// <summary>
    /// The blade a <see cref="WeaponEffect.BreakApart"/> of <paramref name="blueprint"/> breaks;
    /// for a bow its grip rows are passed along too.
    /// </summary>
    public static BladeBreak BladeOf(ForgeBlueprint blueprint) =>
        BladeBreak.Of(
            BladeVoxels(blueprint),
            blueprint.Kind == ForgeWeaponKind.Bow ? ForgeDesign.BowGripRows(blueprint.Height) : null);

    /// <summary>
    /// Every model voxel the forged mesh puts into the world, as unit positions. It plays the
    /// same build <see cref="BuildModel(GL, ForgeBlueprint)"/> draws, into a scratch chunk.
    /// </summary>
    public static IEnumerable<(int X, int Y, int Z)> ModelVoxels(ForgeBlueprint blueprint)
    {
        // A 1x1x1 canvas gives one 32-cube chunk, the range the loops below scan.
        var canvas = new MicroCanvas(1, 1, 1);
        Build(blueprint).Invoke(canvas.SoleChunk);

        var raw = canvas.SoleChunk.Raw;
        // Iterated y, then z, then x; callers that keep order see voxels in this sequence.
        for (int y = 0; y < 32; y++)
            for (int z = 0; z < 32; z++)
                for (int x = 0; x < 32; x++)
                    if (raw[Chunk.Index(x, y, z)] != BlockType.Air)
                        yield return (x, y, z);
    }

    /// <returns>a caller-owned voxel model — dispose when finished</returns>
    public static VoxelModel BuildModel(GL gl, ForgeDesign design) => new(
        gl, Build(design),
        ModelUnits, WorldScale.ToVoxels(1f));

    /// <returns>a caller-owned voxel model — dispose when finished</returns>
    public static VoxelModel BuildModel(GL gl, ForgeBlueprint blueprint) => new(
        gl, Build(blueprint),
        ModelUnits, WorldScale.ToVoxels(1f));

    /// <summary>
    /// The model with the motion of its <paramref name="effects"/> baked in. Without any effect
    /// this is exactly <see cref="BuildModel(GL, ForgeBlueprint)"/>.
    /// </summary>
    public static VoxelModel BuildModel(GL gl, ForgeBlueprint blueprint, WeaponEffect effects)
    {
        var motion = MotionOf(blueprint, effects);
        // With no effect asked for, the plain build is returned and no motion is attached.
        if (motion is null) return BuildModel(gl, blueprint);

        return new VoxelModel(gl, BakeLoose(blueprint, motion), ModelUnits, WorldScale.ToVoxels(1f))
        {
            Motion = motion,
        };
    }

    /// <summary>
    /// What <paramref name="effects"/> means for the weapon: its breaking blade and its
    /// popping or bursting blocks.
    /// </summary>
    public static WeaponMotion? MotionOf(ForgeBlueprint blueprint, WeaponEffect effects) =>
        WeaponMotion.Of(
            (effects & WeaponEffect.BreakApart) != 0 ? BladeOf(blueprint) : null,
            BlocksOf(blueprint, effects));

    /// <summary>
    /// Every voxel the forged mesh puts into the world as a block that may pop off its flat face
    /// and may burst; <c>null</c> when neither is asked for.
    /// </summary>
    public static ModelBlocks? BlocksOf(ForgeBlueprint blueprint, WeaponEffect effects)
    {
        bool pops = (effects & WeaponEffect.PopBlocks) != 0;
        bool bursts = (effects & WeaponEffect.Burst) != 0;
        // Neither pop nor burst asked for means no block list at all, not an empty one.
        if (!pops && !bursts) return null;

        // Materialised once: ModelVoxels builds a chunk each time it is enumerated, and both the
        // list and the set need the same voxels.
        var voxels = ModelVoxels(blueprint).ToList();
        var solid = voxels.ToHashSet();

        // Each voxel becomes its own block centred half a unit in; -1 marks a block that may not
        // pop.
        return new ModelBlocks(voxels.Select(v => new ModelBlocks.Block(
                new Vector3(v.X + 0.5f, v.Y + 0.5f, v.Z + 0.5f),
                new[] { v },
                pops ? ModelBlocks.FlatFace(solid.Contains, v) : -1,
                bursts)).ToArray(),
            scale: 1);
    }

    /// <summary>
    /// The baked payload of <paramref name="blueprint"/> in unit cells, played from the same
    /// build as every other model of it.
    /// </summary>
    public static VoxelModel.Baked BakeLoose(ForgeBlueprint blueprint, WeaponMotion? motion = null)
    {
        // Uses the same Build as BuildModel so the baked payload matches the drawn model voxel for
        // voxel.
        var build = Build(blueprint);
        return VoxelModel.Bake(
            canvas => build(canvas.SoleChunk),
            1, 1, 1, parallel: false, loose: true, payload: motion?.Payload);
    }

    /// <summary>
    /// Declared last but a static field initialiser, so it is set before any method here can read
    /// it.
    /// </summary>
    public static readonly int ModelUnits = MicroBlockScale.UnitsFor(WorldScale.ToVoxels(1f));
}
