using System.Numerics;
using Belnozo.Items;
using Silk.NET.OpenGL;

namespace Belnozo.Rendering;

/// <summary>
/// A printed body of blocks, given life: limbs that turn at their joints, built from a
/// <see cref="MobBlueprint"/>.
///
/// Each part is its own <see cref="VoxelModel"/>, built once when the rig is made, while a pose is applied
/// per frame as a MATRIX to the parts it already has.
/// </summary>
public sealed class DesignedMobRig : IDisposable
{
    private readonly VoxelModel _body;           // the body, drawn where the mob stands
    private readonly List<Limb> _limbs = new();  // the legs and arms, each turning at its joint
    private readonly CreatureHold.Metrics _metrics;
    private readonly Vector3? _hip;              // where the hips meet, from the legs' joints
    private readonly AllFoursGait? _fours;       // set only when it walks on all fours

    /// <summary>Whether it has limbs at all.</summary>
    public bool HasLimbs => _limbs.Count > 0;

    /// <summary>Whether anything was printed as a leg.</summary>
    public bool HasLegs { get; }

    /// <summary>Measured off the print by <see cref="CreatureHold.WeaponSizeFor"/>.</summary>
    public float WeaponSize { get; }

    /// <summary>The grip of the arm that holds its item; null when the print gives none.</summary>
    public MobGrip? Grip { get; }

    /// <summary>
    /// The grip of a second arm, looked for only when there is a first. Null otherwise.
    /// </summary>
    public MobGrip? OffGrip { get; }

    public float BuiltHeight => _metrics.WorldHeight;

    public DesignedMobRig(GL gl, MobBlueprint print)
    {
        _metrics = CreatureHold.MeasureBody(print);
        WeaponSize = CreatureHold.WeaponSizeFor(print);
        List<MobPart> parts = MobParts.Split(print);
        (int, int, int) chunks = MobDesign.ModelChunks(print.Detail);

        // The first part from the split is the body, and every later part is a limb.
        _body = Build(gl, parts[0], in _metrics, chunks);
        Grip = MobArms.GripFrom(print, parts, null);
        // The second grip is looked up only when a first exists, with the first arm's order passed
        // to that lookup.
        OffGrip = Grip is { } g ? MobArms.GripFrom(print, parts, g.ArmOrder) : null;
        for (int i = 1; i < parts.Count; i++)
        {
            MobPart p = parts[i];
            // Each limb keeps its joint as a cell centre, along with its order and its hang, for
            // posing later.
            _limbs.Add(new Limb(Build(gl, p, in _metrics, chunks), p.Kind, CreatureHold.CellCentre(p.PivotX, p.PivotY, p.PivotS), p.Order, CreatureHold.HangOf(parts, i)));
        }

        Lamps = LampsOf(parts[0]);

        // These are read once from the built limbs and never change afterwards.
        HasLegs = System.Linq.Enumerable.Any(_limbs, l => l.Kind == MobPartKind.Leg);
        HasArms = System.Linq.Enumerable.Any(_limbs, l => l.Kind == MobPartKind.Arm);

        // Where the hips meet, from the joints of the legs.
        _hip = CreatureHold.HipOf(System.Linq.Enumerable.Where(_limbs, l => l.Kind == MobPartKind.Leg).Select(l => l.Joint));
        _fours = print.WalksOnAllFours ? AllFoursGait.For(parts) : null;
    }

    private Vector3? BowAbout(in CreatureHold.ShooterState mob) => CreatureHold.BowAbout(in mob, _hip, _fours);

    /// <summary>One part as its own model, at the chunk size the print's detail asks for.</summary>
    private static VoxelModel Build(GL gl, MobPart part, in CreatureHold.Metrics metrics, (int, int, int) chunks)
    {
        return new VoxelModel(gl, canvas =>
        {
            foreach (MobCellData c in part.Cells)
            {
                // Each blueprint cell is mapped into chunk coordinates before its block is set.
                var (x, y, z) = MobDesign.ChunkCellOf(c.X, c.Y, c.S);
                canvas.Set(x, y, z, MobDesign.BlockOf(c.Material));
            }
        }, chunks.Item1, chunks.Item2, chunks.Item3, metrics.UnitsTall, metrics.WorldHeight);
    }

    /// <summary>
    /// Draws the body and every limb at <paramref name="position"/>, posed for <paramref name="mob"/>.
    /// An unturned trunk takes the body's own transform.
    /// </summary>
    public void Draw(ShaderProgram shader, Vector3 position, in CreatureHold.ShooterState mob)
    {
        float scale = _metrics.Scale * mob.VisualScale;
        var (swing, rest) = CreatureHold.TrunkTurn(in mob, Grip, _fours);
        float facing = CreatureHold.DrawnFacing(in mob);
        // With no swing and no rest, the body's own transform is used directly, so no trunk matrix
        // is built.
        Matrix4x4 front = swing == 0f && rest == 0f
            ? _body.Transform(facing, mob.VisualScale)
            : CreatureHold.TrunkMatrix(_body.LocalPivot, BowAbout(in mob), swing, rest, scale, facing);
        _body.DrawWithMatrix(shader, position, front);

        foreach (Limb limb in _limbs)
        {
            limb.Model.DrawWithMatrix(shader, position,
                CreatureHold.LimbMatrixFor(limb.Joint, limb.Kind, limb.Order, Grip, in mob, in _metrics, scale, OffGrip, limb.Hang * scale, BowAbout(in mob), _fours));
        }
    }

    /// <summary>Whether anything was printed as an arm.</summary>
    public bool HasArms { get; }

    /// <summary>Where the printed lamps are — one per separate run of Lamp cells.</summary>
    public IReadOnlyList<Vector3> Lamps { get; }

    private static List<Vector3> LampsOf(MobPart body)
    {
        var lit = new HashSet<(int, int, int)>(
            body.Cells.Where(c => c.Material == MobMaterial.Lamp).Select(c => (c.X, c.Y, c.S)));
        var lamps = new List<Vector3>();
        var seen = new HashSet<(int, int, int)>();
        // Cells are grouped by flood fill over the six face neighbours, so diagonal contact does
        // not join two runs.
        foreach ((int x, int y, int z) in lit)
        {
            // A cell already reached while filling an earlier run is skipped, so each run adds
            // exactly one lamp.
            if (!seen.Add((x, y, z))) continue;

            // One bulb per run, at the run's heart.
            var centre = Vector3.Zero;
            int run = 0;
            var queue = new Queue<(int, int, int)>();
            queue.Enqueue((x, y, z));
            while (queue.Count > 0)
            {
                var (cx, cy, cz) = queue.Dequeue();
                centre += CreatureHold.CellCentre(cx, cy, cz);
                run++;
                foreach (var n in (ReadOnlySpan<(int, int, int)>)[(cx + 1, cy, cz), (cx - 1, cy, cz), (cx, cy + 1, cz), (cx, cy - 1, cz), (cx, cy, cz + 1), (cx, cy, cz - 1)])
                    if (lit.Contains(n) && seen.Add(n)) queue.Enqueue(n);
            }
            // The lamp goes at the average of its cells' centres; a run is never empty, because
            // its starting cell is counted.
            lamps.Add(centre / run);
        }
        return lamps;
    }

    /// <summary>
    /// A point and a direction given in the body's model space, carried into WORLD space by the trunk's
    /// current turn.
    /// </summary>
    public (Vector3 Position, Vector3 Direction) OnTrunk(Vector3 position, in CreatureHold.ShooterState mob, Vector3 model, Vector3 direction)
    {
        float scale = _metrics.Scale * mob.VisualScale;
        var (swing, rest) = CreatureHold.TrunkTurn(in mob, Grip, _fours);
        float facing = CreatureHold.DrawnFacing(in mob);
        // The trunk matrix is always built here, even with no turn, so points always go through
        // the same space that Draw uses for a turned trunk.
        Matrix4x4 front = CreatureHold.TrunkMatrix(_body.LocalPivot, BowAbout(in mob), swing, rest, scale, facing);

        // A DIRECTION is the same question with the translation taken off.
        Vector3 toward = Vector3.TransformNormal(direction, front);
        // When a direction collapses to nearly zero, unit X is returned so the result is never
        // NaN.
        return (position + Vector3.Transform(model, front), toward.LengthSquared() > 1e-8f ? Vector3.Normalize(toward) : Vector3.UnitX);
    }

    /// <summary>Where an item held in the main hand is drawn; null when there is no grip.</summary>
    public Matrix4x4? HeldItemTransform(VoxelModel item, in CreatureHold.ShooterState mob, float itemScale = 1f, CharacterRig.HeldStyle style = CharacterRig.HeldStyle.Standard)
    {
        if (Grip is not { } grip) return null;
        MobGrip? off = OffGrip;
        // The main hand is told about the off grip; the false at the end marks this as the main
        // hand.
        return CreatureHold.HeldItemTransform(in grip, in mob, in _metrics, style, item.WorldHeight, itemScale, item.LocalPivot, item.Scale, in off, item.FilledHigh.Y, false);
    }

    /// <summary>Where an item held in the other hand is drawn; null when there is no second grip.</summary>
    public Matrix4x4? OffHandItemTransform(VoxelModel item, in CreatureHold.ShooterState mob, float itemScale = 1f, CharacterRig.HeldStyle style = CharacterRig.HeldStyle.Standard)
    {
        if (OffGrip is not { } grip) return null;
        MobGrip? none = null;
        // The off hand passes no second grip and true, so it is never placed relative to another
        // hand.
        return CreatureHold.HeldItemTransform(in grip, in mob, in _metrics, style, item.WorldHeight, itemScale, item.LocalPivot, item.Scale, in none, item.FilledHigh.Y, true);
    }

    /// <summary>Where the held item's muzzle is in the world; null when there is no grip.</summary>
    public Vector3? MuzzleWorld(VoxelModel item, in CreatureHold.ShooterState mob, float itemScale, CharacterRig.HeldStyle style, float releaseUnits, Vector3 feet, float? leavesAtUnits = null)
    {
        if (Grip is not { } grip) return null;
        MobGrip? off = OffGrip;
        // The muzzle uses the same grip and off grip as the main-hand item, so it follows that
        // item's placement.
        return CreatureHold.MuzzleWorld(in grip, in mob, in _metrics, style, releaseUnits, item.WorldHeight, itemScale, item.LocalPivot, item.Scale, feet, in off, leavesAtUnits);
    }

    public void Dispose()
    {
        _body.Dispose();
        foreach (Limb limb in _limbs)
            limb.Model.Dispose();
    }

    private readonly record struct Limb(VoxelModel Model, MobPartKind Kind, Vector3 Joint, int Order, float Hang);
}
