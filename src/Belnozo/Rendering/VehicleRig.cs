using System.Numerics;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;
using Silk.NET.OpenGL;

namespace Belnozo.Rendering;

/// <summary>
/// Draws a built vehicle as a set of bodies that turn with the hull: the hull
/// with its mast, each wheel, the propeller, and the sail's spars, cloth strips
/// and pennant, plus the lanterns. Wheels roll about the axle, the propeller
/// whirls and the cloth bellies with the sail pose.
///
/// Every body is built straight from the vehicle blueprint, never re-read from
/// the world.
/// </summary>
public sealed class VehicleRig : IDisposable
{
    /// <summary>How many sailcloth columns along the boom one cloth strip spans.</summary>
    public const int ClothStrip = 2;

    public VehicleBlueprint Blueprint { get; }

    /// <summary>Blocks a voxel spans, taken from the hull body.</summary>
    public float CellScale => _first.Scale;

    /// <summary>How many cloth bodies the sail is hung from (zero with none).</summary>
    public int ClothPatches => _cloth.Length;

    /// <summary>The canvas, in strips along the boom, each split into a lower and
    /// an upper body around its seam row.</summary>
    private readonly Cloth[] _cloth = Array.Empty<Cloth>();

    public VehicleRig(GL gl, VehicleBlueprint machine)
    {
        Blueprint = machine;
        var (tx, ty, tz) = VehicleBodies.Span(machine);
        var (chunksX, chunksY, chunksZ, offX, offZ, tall) = DungeonFeature.PropCanvas(tx, ty, tz);
        var worldHeight = WorldScale.ToVoxels(tall * 0.125f);
        VoxelModel NewModel(Action<VehicleBrush> paint) => new(gl,
            canvas => paint(new VehicleBrush(canvas, offX, offZ)), chunksX, chunksY, chunksZ, tall, worldHeight);
        var pieces = new List<Piece>
        {
            new(NewModel(brush =>
            {
                // The hull painted from the blueprint's cells, with the mast on top.
                foreach (var cell in machine.Cells) brush.Set(cell.X, cell.Y, cell.Z, cell.Block);
                var mast = machine.Sail;
                if (mast != null) VehicleBodies.PaintMast(brush, mast);
            }), Vector3.Zero, VehicleSpin.None)
        };
        foreach (var wheel in machine.Wheels)
        {
            // Copies the item into a local variable, so the paint closure keeps its own wheel.
            var data = wheel;
            pieces.Add(new Piece(NewModel(brush => VehicleBodies.PaintWheel(brush, data)),
                new Vector3(data.X + offX, data.Y, data.Z + Math.Clamp(data.Width, 1, 6) * 0.5f + offZ),
                VehicleSpin.Roll));
        }
        var prop = machine.Propeller;
        if (prop != null)
        {
            pieces.Add(new Piece(NewModel(brush => VehicleBodies.PaintPropeller(brush, prop)),
                new Vector3(prop.X + offX, prop.Y, prop.Z + offZ), VehicleSpin.Whirl));
        }
        var sail = machine.Sail;
        if (sail != null)
        {
            var frame = SailFrame.Of(sail);
            // The half-cell offsets put the turning axis at the centre of the mast cell, in the
            // same canvas space the brush paints in.
            _mast = new Vector3(frame.MastX + offX + 0.5f, frame.BoomY, frame.MastZ + offZ + 0.5f);
            // Sets the largest belly as one ninth of the boom length, so a longer sail bows
            // further.
            _belly = frame.Boom / 9f;
            _spars = NewModel(brush => VehicleBodies.PaintSpars(brush, sail));
            _pennant = NewModel(brush => VehicleBodies.PaintPennant(brush, sail));
            var cloth = new List<Cloth>();
            var seam = frame.BoomY + 1f;
            // Strips begin at column 2 and cover ClothStrip columns each. The last strip is cut
            // off at the boom, so with Boom = 7 the strips are 2–3, 4–5 and 6–7.
            for (var fromU = 2; fromU <= frame.Boom; fromU += ClothStrip)
            {
                var from = fromU;
                var toU = Math.Min(frame.Boom, fromU + ClothStrip - 1);
                var chord = (fromU + toU) * 0.5f;
                var peak = frame.TopAt(chord);
                // Skips a strip whose peak is less than two rows above the seam, because it has no
                // room for two bodies.
                if (peak - seam < 2f) continue;
                // Two bodies per strip, one either side of the seam row, so no
                // cell is painted by both.
                var pair = (int)MathF.Round((seam + peak) * 0.5f);
                // Keeps the split strictly between the seam and the peak, so each half spans at
                // least one row. The earlier check that peak sits two or more rows above the seam
                // leaves room for this.
                pair = Math.Clamp(pair, (int)seam + 1, (int)MathF.Ceiling(peak) - 1);
                // The lower and upper bodies share the same bounds at pair, so each cell row goes
                // to only one of them. A half with no cloth gets no body, which means a strip may
                // hang from one body or from none.
                var lower = Paints(frame, from, toU, int.MinValue, pair - 1);
                var upper = Paints(frame, from, toU, pair, int.MaxValue);
                // Gives the strip's middle column as a fraction of the boom, so the billow in Lean
                // uses the same 0 to 1 scale on every sail.
                var standsAt = chord / frame.Boom;
                if (lower)
                    cloth.Add(new Cloth(NewModel(brush => VehicleBodies.PaintSail(brush, sail, from, toU, int.MinValue, pair - 1)),
                        standsAt, seam, pair, false));
                if (upper)
                    cloth.Add(new Cloth(NewModel(brush => VehicleBodies.PaintSail(brush, sail, from, toU, pair, int.MaxValue)),
                        standsAt, pair, peak, true));
            }
            _cloth = cloth.ToArray();
        }
        var lanterns = new List<(VoxelModel Model, Vector3 Heart)>();
        foreach (var lantern in machine.Lanterns)
        {
            var data = lantern;
            var heart = ShipLantern.Hook(data) + new Vector3(offX, 0, offZ);
            lanterns.Add((NewModel(brush =>
            {
                foreach (var (x, y, z, type) in ShipLantern.Cells(data)) brush.Set(x, y, z, type);
            }), heart));
        }
        _lanterns = lanterns.ToArray();
        _pieces = pieces.ToArray();
        _first = _pieces[0].Model;
        _offX = offX; _offZ = offZ;
    }

    /// <summary>Does this strip of cells hold any sailcloth?</summary>
    private static bool Paints(SailFrame frame, int fromU, int toU, int fromY, int toY)
    {
        // Uses the same limits as the sail painter, columns 2 to Boom and rows above BoomY up to
        // PeakY, so a false result here means the body would have no cells.
        for (var u = Math.Max(2, fromU); u <= Math.Min(frame.Boom, toU); u++)
        for (var y = Math.Max(frame.BoomY + 1, fromY); y <= Math.Min(frame.PeakY, toY); y++)
            if (frame.Cloth(u, y)) return true;
        return false;
    }

    private readonly Piece[] _pieces;
    private readonly VoxelModel _first;      // the hull, whose scale the whole rig shares
    private readonly VoxelModel? _spars;     // null without a sail
    private readonly VoxelModel? _pennant;
    private readonly Vector3 _mast;
    private readonly float _belly;
    private readonly int _offX, _offZ;
    private readonly (VoxelModel Model, Vector3 Heart)[] _lanterns = Array.Empty<(VoxelModel, Vector3)>();

    /// <summary>Draws the vessel posed in the world: one shared placement for
    /// facing, pitch and bank, plus each moving body's own turn. Separate from
    /// <see cref="DrawSmall"/>, which draws the vessel at a fixed facing and scale.</summary>
    /// <param name="pitch">Rotation about the ship's own beam (nose up/down).</param>
    /// <param name="bank">Rotation about its own fore-aft line (port up/down).</param>
    public void Draw(ShaderProgram shader, Vector3 position, float facing, float roll, float whirl,
        float pitch = 0f, float bank = 0f, SailPose? sail = null,
        IReadOnlyList<LanternPose>? lanterns = null)
    {
        // An unleaned hull skips building the two rotation matrices. Bank turns about X first,
        // then pitch turns about Z, in the same order Place uses.
        var lean = pitch == 0f && bank == 0f
            ? Matrix4x4.Identity
            : Matrix4x4.CreateRotationX(bank) * Matrix4x4.CreateRotationZ(pitch);
        var place = lean * Matrix4x4.CreateRotationY(-facing);
        // Turns about the mast foot, scaled and placed like the hull.
        Matrix4x4 About(float angle) =>
            Matrix4x4.CreateTranslation(-_mast) *
            Matrix4x4.CreateRotationY(angle) * Matrix4x4.CreateScale(_first.Scale) *
            Matrix4x4.CreateTranslation((_mast - _first.LocalPivot) * _first.Scale) * place;
        foreach (var (model, hub, spin) in _pieces)
        {
            // A standing body is only placed; a moving one turns about its own hub first.
            if (spin == VehicleSpin.None) model.DrawWithMatrix(shader, position, Matrix4x4.CreateTranslation(-model.LocalPivot) * Matrix4x4.CreateScale(model.Scale) * place);
            else
            {
                // A wheel rolls about Z with the roll angle negated, and the propeller whirls
                // about X.
                var turn = spin == VehicleSpin.Roll ? Matrix4x4.CreateRotationZ(-roll) : Matrix4x4.CreateRotationX(whirl);
                model.DrawWithMatrix(shader, position, Matrix4x4.CreateTranslation(-hub) * turn * Matrix4x4.CreateScale(model.Scale) *
                    Matrix4x4.CreateTranslation((hub - model.LocalPivot) * model.Scale) * place);
            }
        }
        // Each lantern swings about its own hook.
        for (var i = 0; i < _lanterns.Length; i++)
        {
            var (model, heart) = _lanterns[i];
            // Any lantern beyond the end of the given poses is drawn with the default pose.
            var pose = lanterns != null && i < lanterns.Count ? lanterns[i] : default;
            model.DrawWithMatrix(shader, position, Matrix4x4.CreateTranslation(-heart) * pose.Turn * Matrix4x4.CreateScale(_first.Scale) *
                Matrix4x4.CreateTranslation((heart - _first.LocalPivot) * _first.Scale) * place);
        }
        if (_spars == null) return;
        // Without a pose the sail is drawn at rest.
        var pose0 = sail ?? SailPose.Rest;
        var spars = About(pose0.Swing);
        _spars.DrawWithMatrix(shader, position, spars);
        // Each patch carries its own lean on top of the shared swing.
        foreach (var patch in _cloth)
            patch.Model.DrawWithMatrix(shader, position, Lean(patch, pose0) * spars);
        // The pennant follows the vane angle on its own rather than the sail's swing.
        _pennant?.DrawWithMatrix(shader, position, About(pose0.Vane));
    }

    /// <summary>The relative skew one strip carries in the swung sail frame: the
    /// belly the fill gives it plus the flutter, applied about the strip's own
    /// edge at the seam.</summary>
    private Matrix4x4 Lean(Cloth patch, SailPose pose)
    {
        // Belly rises from zero at the mast to its peak part way along the boom and falls again
        // toward the end. The power of 0.8 moves that peak toward the boom's end. Side chooses
        // which way it bows, and a zero side bows the positive way. Negative fill gives no belly.
        var belly = MathF.Sin(MathF.PI * MathF.Pow(Math.Clamp(patch.Chord, 0f, 1f), 0.8f))
            * _belly * Math.Max(0f, pose.Fill) * MathF.Sign(pose.Side == 0f ? 1f : pose.Side);
        // Flutter grows with the square of the chord, so strips near the mast hardly move. The
        // phase offset of chord * 9 sends the ripple out along the boom.
        var flutter = pose.Flutter * patch.Chord * patch.Chord * MathF.Sin(pose.Phase - patch.Chord * 9f);
        var wrap = belly + flutter;
        // Keeps the divisor at 0.5 or more, so a body with almost no height cannot turn the shear
        // slope into a huge value.
        var reach = MathF.Max(0.5f, patch.High - patch.Low);
        // The skew keeps the seam edge of each body fixed, so lower and upper
        // bodies stay joined along it.
        var onHigh = patch.Upper ? -wrap / reach : wrap / reach;
        // Sets the translation part of the shear so the fixed edge falls at zero. With Low = 5,
        // High = 8 and wrap = 0.6, a lower body gets a slope of 0.2 and a slide of -1, so Z moves
        // by 0.2 * y - 1, which is 0 at row 5 and 0.6 at row 8.
        var slide = patch.Upper ? wrap * patch.High / reach : -wrap * patch.Low / reach;
        var lean = Matrix4x4.Identity;
        lean.M23 = onHigh;
        lean.M43 = slide;
        return lean;
    }

    /// <summary>The world point of a lantern's lamp, hung below its hook and
    /// turned by its pose.</summary>
    /// <param name="position">The vessel's world position.</param>
    public static Vector3 LanternHeart(VehicleBlueprint machine, int index, LanternPose pose, Vector3 position, float facing,
        float pitch = 0f, float bank = 0f)
    {
        var lantern = machine.Lanterns[index];
        var hook = ShipLantern.Hook(lantern);
        var lamp = Vector3.Transform(new Vector3(0, -ShipLantern.Drop(lantern), 0), pose.Turn);
        return WorldPointOf(machine, hook + lamp, position, facing, pitch, bank);
    }

    /// <summary>Draws the vessel at a fixed facing and scale.</summary>
    public void DrawSmall(ShaderProgram shader, Vector3 position, float facing, float scale)
    {
        foreach (var (model, _, _) in _pieces)
            model.DrawWithMatrix(shader, position, model.Transform(facing, scale));
        foreach (var extra in RigModels())
            extra.DrawWithMatrix(shader, position, extra.Transform(facing, scale));
    }

    /// <param name="tilt">Radians of backward lean (rotation about +Z), framing
    /// the model's upper half while the base stays near the centre.</param>
    public void DrawPreview(ShaderProgram shader, Vector3 position, float spin, float scale, float tilt = -0.35f)
    {
        var matrix = Matrix4x4.CreateRotationZ(tilt) * Matrix4x4.CreateRotationY(spin);
        foreach (var (model, _, _) in _pieces)
            model.DrawWithMatrix(shader, position, model.CentreAndScale(scale) * matrix);
        foreach (var extra in RigModels())
            extra.DrawWithMatrix(shader, position, extra.CentreAndScale(scale) * matrix);
    }

    /// <summary>Every model the rig adds past the pieces: the spars, the pennant,
    /// each cloth strip and the lanterns.</summary>
    private IEnumerable<VoxelModel> RigModels()
    {
        if (_spars != null) yield return _spars;
        if (_pennant != null) yield return _pennant;
        foreach (var patch in _cloth) yield return patch.Model;
        foreach (var (model, _) in _lanterns) yield return model;
    }

    /// <summary>Sets a rig-local cell point in the vessel's world pose.</summary>
    /// <param name="position">The boat's position.</param>
    /// <param name="facing">The boat's facing.</param>
    /// <param name="pitch">The boat's pitch.</param>
    /// <param name="bank">The boat's bank.</param>
    public Vector3 WorldPoint(Vector3 cell, Vector3 position, float facing, float pitch = 0f, float bank = 0f)
        => Place((cell + new Vector3(_offX, 0, _offZ) - _first.LocalPivot) * _first.Scale, position, facing, pitch, bank);

    /// <summary>Sets a blueprint-local cell point in the vessel's world pose.</summary>
    /// <param name="machine">The vessel's blueprint.</param>
    /// <param name="cell">The blueprint-local cell point to set.</param>
    /// <param name="position">The boat's position.</param>
    /// <param name="facing">The boat's facing.</param>
    /// <param name="pitch">The boat's pitch.</param>
    /// <param name="bank">The boat's bank.</param>
    public static Vector3 WorldPointOf(VehicleBlueprint machine, Vector3 cell, Vector3 position, float facing,
        float pitch = 0f, float bank = 0f)
    {
        var (tx, _, tz) = VehicleBodies.Span(machine);
        // Works at a quarter block per cell and centres X and Z on the blueprint's span using
        // integer halves. It does not use the model's pivot, so points match the instance
        // WorldPoint only when the two agree.
        const float k = 0.25f;
        return Place(new Vector3((cell.X - tx / 2) * k, cell.Y * k, (cell.Z - tz / 2) * k),
            position, facing, pitch, bank);
    }

    /// <summary>Places a point from the hull's local space in the world: bank,
    /// then pitch, then facing, the same order <c>Draw</c> applies to the mesh.</summary>
    private static Vector3 Place(Vector3 local, Vector3 position, float facing, float pitch, float bank)
    {
        if (bank != 0f)
        {
            var cb = MathF.Cos(bank); var sb = MathF.Sin(bank);
            local = new Vector3(local.X, local.Y * cb - local.Z * sb, local.Y * sb + local.Z * cb);
        }
        if (pitch != 0f)
        {
            var cp = MathF.Cos(pitch); var sp = MathF.Sin(pitch);
            local = new Vector3(local.X * cp - local.Y * sp, local.X * sp + local.Y * cp, local.Z);
        }
        // Matches `Draw`'s CreateRotationY(-facing).
        var cosF = MathF.Cos(-facing);
        var sinF = MathF.Sin(-facing);
        // This is the Y rotation written out, so points line up with the drawn mesh without
        // building a matrix.
        return position + new Vector3(local.X * cosF + local.Z * sinF, local.Y, -local.X * sinF + local.Z * cosF);
    }

    private readonly record struct Piece(VoxelModel Model, Vector3 Hub, VehicleSpin Spin);

    /// <summary>One body of the canvas and the rows of the strip it spans.</summary>
    private readonly record struct Cloth(VoxelModel Model, float Chord, float Low, float High, bool Upper);

    public void Dispose()
    {
        foreach (var (model, _, _) in _pieces) model.Dispose();
        // RigModels is used again here, so every extra model is freed once along with the pieces.
        foreach (var extra in RigModels()) extra.Dispose();
    }
}
