using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;
using Silk.NET.OpenGL;

namespace Belnozo.Core.Intro;

/// A broken ship. Its cells are cut into a few sections, each drawn as a model of its own, and the
/// sail rig and the lanterns are pieces of their own too. When it breaks, the pieces are thrown
/// apart from where they stood, then fall, bounce and drift until they come to rest.
public sealed class Wreck : IDisposable
{
    public sealed class Piece
    {
        public required VoxelModel Model;
        public Vector3 Middle;
        public float Scale;
        public float Reach;                 ///half the piece's thinnest size, for resting on the ground
        public float Span;
        public Vector3 Position;
        public Quaternion Turn = Quaternion.Identity;
        public Vector3 Velocity;
        public Vector3 Spin;
        public bool Resting;
        public bool Afloat;                  ///in the water now — drifts and won't sink
    }

    readonly Vector3 _pivot;
    readonly List<Piece> _pieces = [];

    /// How many sections the ship's cells are cut into: along the ship, and across it.
    public const int SectionsAlong = 4, SectionsAcross = 2;

    public IReadOnlyList<Piece> Pieces => _pieces;
    public bool Broken { get; private set; }

    ///Broken and every piece at rest — the wreck is as it will stay
    public bool Settled => Broken && _pieces.All(p => p.Resting);

    ///A place the pieces will not come to rest at: a kept-off patch and its radius, and how high a
    /// piece must be to count as being down there. Far from it nothing changes — the pieces fall as
    /// they always have.
    public Vector3? KeepOffAt { get; set; }
    public float KeepOffRadius { get; set; }
    public float KeepOffTall { get; set; }

    Wreck(Vector3 pivot) { _pivot = pivot; }

    ///A broken wreck made of the given pieces, for checks.
    internal static Wreck ForChecks(params Piece[] pieces)
    {
        var w = new Wreck(Vector3.Zero) { Broken = true };
        w._pieces.AddRange(pieces);
        return w;
    }

    /// Where the pieces go and whether each is afloat, from this state on — the very same
    /// arithmetic, run on a copy so this wreck is left as it is, for at most the given seconds.
    public List<(Vector3 Position, float Reach, float Span, bool Afloat)> Foresee(
        Func<float, float, float> groundTop, float waterTop, float seconds = 8, float step = 1 / 120f)
    {
        // Pieces are new objects that share the model, so stepping the copy moves none of this
        // wreck's pieces.
        var copy = new Wreck(_pivot) { Broken = Broken };
        foreach (var p in _pieces)
            copy._pieces.Add(new Piece
            {
                Model = p.Model, Middle = p.Middle, Scale = p.Scale, Reach = p.Reach, Span = p.Span,
                Position = p.Position, Turn = p.Turn, Velocity = p.Velocity, Spin = p.Spin,
                Resting = p.Resting, Afloat = p.Afloat,
            });
        // Stops early once every piece rests, so a wreck already settled comes back unchanged; a
        // step that is zero or less makes Step return at once and the loop would never end.
        for (float t = 0; t < seconds && !copy.Settled; t += step) copy.Step(step, groundTop, waterTop);
        return copy._pieces.Select(g => (g.Position, g.Reach, g.Span, g.Afloat)).ToList();
    }

    public static Wreck Build(GL gl, VehicleBlueprint machine)
    {
        var (ll, hd, lat) = VehicleBodies.Span(machine);
        var (chunksX, chunksY, chunksZ, offX, offZ, tall) = DungeonFeature.PropCanvas(ll, hd, lat);
        var worldHeight = WorldScale.ToVoxels(tall * 0.125f);
        ///the pivot is the middle of the canvas, so every piece turns about it the way the whole ship did
        var pivot = new Vector3(chunksX * 32 / 2f, 0, chunksZ * 32 / 2f);
        var w = new Wreck(pivot);

        /// Every piece is painted on a canvas the size of the whole ship, so it stands where it stood.
        VoxelModel Model(Action<VehicleBrush> paint) => new(gl, canvas =>
                paint(new VehicleBrush(canvas, offX, offZ)), chunksX, chunksY, chunksZ, tall, worldHeight);

        ///One piece for each section that holds any cells.
        foreach (var cells in Sections(machine).Where(s => s.Count > 0))
            w.Add(Model(brush =>
            {
                foreach (var cell in cells) brush.Set(cell.X, cell.Y, cell.Z, cell.Block);
            }));
        ///The sail rig as a piece of its own.
        if (machine.Sail is { } sail)
            w.Add(Model(b => VehicleBodies.PaintSailRig(b, sail)));
        ///The lanterns as a piece of their own.
        if (machine.Lanterns.Count > 0)
            w.Add(Model(b => VehicleBodies.PaintLanterns(b, machine)));

        return w;
    }

    ///Four sections along the long run so the ship breaks into several pieces instead
    /// of two large ones; two across split it along the beam as well. The break
    /// line wobbles by a hash of each cell's other coordinates, so it strings across
    /// cells rather than cutting one straight line where cell boundaries happen to land.
    internal static List<VehicleCellData>[] Sections(VehicleBlueprint machine)
    {
        // Slots are indexed along * SectionsAcross + across, so slot 5 is third along, second
        // across.
        var result = new List<VehicleCellData>[SectionsAlong * SectionsAcross];
        for (int s = 0; s < result.Length; s++) result[s] = [];
        // With no cells every section stays empty and Build makes no hull pieces at all.
        if (machine.Cells.Count == 0) return result;

        var minX = machine.Cells.Min(c => c.X);
        var maxX = machine.Cells.Max(c => c.X);
        var minZ = machine.Cells.Min(c => c.Z);
        var maxZ = machine.Cells.Max(c => c.Z);
        var chunk = (maxX - minX + 1f) / SectionsAlong;
        var split = (minZ + maxZ) * 0.5f;

        foreach (var cell in machine.Cells)
        {
            // The wiggle stays within a quarter of a section either way; a hash in 0..1 becomes
            // -0.25 to +0.25 of a chunk.
            var wiggle = (Hash(cell.Y, cell.Z) - 0.5f) * chunk * 0.5f;
            // The clamp keeps cells that the wiggle pushes past either end in the first or last
            // section.
            var along = System.Math.Clamp((int)((cell.X - minX + wiggle) / chunk), 0, SectionsAlong - 1);
            // The cross split wobbles by at most one cell either side of the middle of the beam.
            var across = cell.Z + (Hash(cell.X, cell.Y) - 0.5f) * 2f < split ? 0 : 1;
            result[along * SectionsAcross + across].Add(cell);
        }
        return result;
    }

    void Add(VoxelModel model)
    {
        var span = model.FilledHigh - model.FilledLow;
        _pieces.Add(new Piece
        {
            Model = model,
            Middle = model.FilledCentre,
            Scale = model.Scale,
            Reach = MathF.Max(0.6f, MathF.Min(span.X, MathF.Min(span.Y, span.Z)) * 0.5f * model.Scale + 0.3f),
            Span = MathF.Max(span.X, MathF.Max(span.Y, span.Z)) * 0.5f * model.Scale,
        });
    }

    static float Hash(int a, int b)
    {
        // Multiplications wrap silently here, which only scatters the bits further.
        var h = a * 73856093 ^ b * 19349663;
        h = (h ^ (h >> 13)) * 1274126177;
        // Only the low 16 bits are kept, so the result lies in 0..1 inclusive.
        return ((h ^ (h >> 16)) & 0xffff) / 65535f;
    }

    ///The ship as it was just now, each piece where it stood; it will turn over and splinter
    /// from that heading and bank, forward speed and all.
    public void Break(Vector3 drawn, float facing, float pitch, float bank, Vector3 velocity, Random random)
    {
        Broken = true;
        // The roll is applied first, then the pitch, then the heading, so the bank is taken about
        // the ship's own long axis.
        var orientation = Matrix4x4.CreateRotationX(bank) * Matrix4x4.CreateRotationZ(pitch)
                        * Matrix4x4.CreateRotationY(-facing);
        var turn = Quaternion.CreateFromRotationMatrix(orientation);
        var deckCenter = drawn;
        foreach (var p in _pieces)
        {
            ///Where each piece stood (the turn around the centre put it there, rolled and pitched and
            /// turned with the ship), and off sideways from the deck with part of the ship's own speed in it.
            p.Position = drawn + Vector3.Transform((p.Middle - _pivot) * p.Scale, orientation);
            p.Turn = turn;
            var away = p.Position - deckCenter;
            away.Y = 0;
            // A piece centred on the deck has no sideways direction of its own and is sent along
            // +X.
            away = away.LengthSquared() > 1e-4f ? Vector3.Normalize(away) : Vector3.UnitX;
            // Each piece keeps 35 to 65 percent of the ship's level speed.
            var coast = 0.35f + random.NextSingle() * 0.3f;
            var along = new Vector3(velocity.X, 0, velocity.Z) * coast;
            p.Velocity = along + away * WorldScale.ToVoxels(2.5f + random.NextSingle() * 5f)
                       + Vector3.UnitY * WorldScale.ToVoxels(3.5f + random.NextSingle() * 6f);
            p.Spin = new Vector3(random.NextSingle() - 0.5f, random.NextSingle() - 0.5f, random.NextSingle() - 0.5f) * 14f;
            p.Resting = false;
            p.Afloat = false;
        }
    }

    ///Each piece falls on its own spin, bounces on the ground it came down on, and settles to rest
    /// — or floats, where the ground lies under the water.
    public void Step(float dt, Func<float, float, float> groundTop, float waterTop)
    {
        // Nothing moves before Break, and a zero or negative step is ignored.
        if (!Broken || dt <= 0) return;
        var gravity = WorldScale.ToVoxels(9.81f);
        foreach (var p in _pieces)
        {
            if (p.Resting) continue;
            p.Velocity.Y -= gravity * dt;
            p.Position += p.Velocity * dt;
            // The speed is read before this step's damping, so resting on water goes by the spin
            // as it was.
            var spinSpeed = p.Spin.Length();
            if (spinSpeed > 1e-4f)
                p.Turn = Quaternion.Normalize(Quaternion.CreateFromAxisAngle(p.Spin / spinSpeed, spinSpeed * dt) * p.Turn);
            // The push-out happens before the ground test, so the piece lands at its new spot and
            // not inside the patch.
            KeepOff(p);
            var ground = groundTop(p.Position.X, p.Position.Z);
            ///under the water: it stops falling and drifts on its own speed, slowing down, until it rests
            if (ground < waterTop - 0.5f && p.Position.Y - p.Reach * 0.4f < waterTop)
            {
                p.Afloat = true;
                p.Position.Y = waterTop - p.Reach * 0.3f;
                p.Velocity *= MathF.Exp(-3f * dt);
                p.Velocity.Y = 0;
                p.Spin *= MathF.Exp(-4f * dt);
                // A floating piece comes to rest once its squared speed is below 0.05 and it is
                // hardly turning.
                if (p.Velocity.LengthSquared() < 0.05f && spinSpeed < 0.1f) p.Resting = true;
                continue;
            }
            // A piece still above the ground keeps flying untouched.
            if (p.Position.Y - p.Reach >= ground) continue;
            p.Position.Y = ground + p.Reach;
            // An upward speed is left alone, so a piece already rising off the ground is not
            // turned back down.
            if (p.Velocity.Y < 0) p.Velocity.Y = -p.Velocity.Y * 0.28f;
            p.Velocity.X *= 0.55f; p.Velocity.Z *= 0.55f;
            p.Spin *= 0.55f;
            // A piece comes to rest once its speed after the bounce is below 0.9 metres a second
            // in voxels.
            if (p.Velocity.LengthSquared() < WorldScale.ToVoxels(0.9f) * WorldScale.ToVoxels(0.9f))
            {
                p.Resting = true;
                p.Velocity = Vector3.Zero; p.Spin = Vector3.Zero;
            }
        }
    }

    ///A falling piece low enough to be down at the kept-off patch is pushed out to its edge, and
    /// loses the part of its speed that carries it back in.
    void KeepOff(Piece p)
    {
        // Only falling pieces are moved, so the toss at the break is never bent.
        if (KeepOffAt is not { } centre || p.Velocity.Y > 0) return;
        if (p.Position.Y - p.Reach > centre.Y + KeepOffTall) return;
        var off = new Vector2(p.Position.X - centre.X, p.Position.Z - centre.Z);
        // The radius is widened by the piece's larger size, so the whole piece stays off the patch
        // and not just its centre.
        var radius = KeepOffRadius + MathF.Max(p.Reach, p.Span);
        if (off.LengthSquared() >= radius * radius) return;
        // A piece exactly on the centre is pushed out along +X.
        var out_ = off.LengthSquared() > 1e-6f ? Vector2.Normalize(off) : Vector2.UnitX;
        p.Position.X = centre.X + out_.X * radius;
        p.Position.Z = centre.Z + out_.Y * radius;
        var into = p.Velocity.X * out_.X + p.Velocity.Z * out_.Y;
        // Only the inward part of the level speed is taken away; the part going out or along the
        // edge is kept.
        if (into < 0) { p.Velocity.X -= out_.X * into; p.Velocity.Z -= out_.Y * into; }
    }

    ///A wreck piece's transform: its model full size about its own middle, turned the way
    /// the piece is turned.
    public static Matrix4x4 TransformOf(Piece p)
        => Matrix4x4.CreateTranslation(-p.Middle) * Matrix4x4.CreateScale(p.Scale)
         * Matrix4x4.CreateFromQuaternion(p.Turn);

    public void Dispose()
    {
        foreach (var p in _pieces) p.Model.Dispose();
        _pieces.Clear();
    }
}

/// A wreck's chest, mid-toss — flying from where it started to the ground, hopping once, and
/// skidding to where it comes to rest.
public sealed class ChestToss
{
    readonly Vector3 _from, _touch, _hop;
    readonly float _flightApex, _hopApex;

    public const float FlightSeconds = 1.05f, HopSeconds = 0.34f, SkidSeconds = 0.4f;

    public Vector3 To { get; }
    public int Rotation { get; }

    public ChestToss(Vector3 from, Vector3 to, int rotation, Func<float, float, float> groundTop)
    {
        _from = from;
        To = to;
        Rotation = rotation;
        // The chest comes down 78 percent of the way and hops to 93 percent, each set on the
        // ground there, then skids the rest.
        Vector3 touch = Vector3.Lerp(from, to, 0.78f), hop = Vector3.Lerp(from, to, 0.93f);
        touch.Y = groundTop(touch.X, touch.Z);
        hop.Y = groundTop(hop.X, hop.Z);
        _touch = touch;
        _hop = hop;
        _flightApex = WorldScale.ToVoxels(2.2f);
        _hopApex = WorldScale.ToVoxels(0.35f);
        At = from;
    }

    /// Where the chest is now, and how far through it is.
    public Vector3 At { get; private set; }
    public float Elapsed { get; private set; }
    /// <summary>
    /// This equals FlightSeconds + HopSeconds + SkidSeconds (1.05 + 0.34 + 0.4); change it together
    /// with them.
    /// </summary>
    public const float Seconds = 1.79f;

    /// Which part of the toss it is in: 0 in the air, 1 the hop, 2 the skid, 3 standing.
    public int Stretch => Elapsed < FlightSeconds ? 0
                        : Elapsed < FlightSeconds + HopSeconds ? 1
                        : Elapsed < Seconds ? 2 : 3;

    public bool Standing => Elapsed >= Seconds;

    public void Step(float dt)
    {
        // Time never runs back, and it stops at Seconds, so At comes to rest on To.
        Elapsed = MathF.Min(Seconds, Elapsed + MathF.Max(0f, dt));
        At = Where(Elapsed);
    }

    public Vector3 Where(float t)
    {
        if (t < FlightSeconds) return Arc(_from, _touch, _flightApex, t / FlightSeconds);
        t -= FlightSeconds;
        if (t < HopSeconds) return Arc(_touch, _hop, _hopApex, t / HopSeconds);
        t -= HopSeconds;
        var u = Math.Clamp(t / SkidSeconds, 0f, 1f);
        // Ease-out: the skid goes fastest at first and slows into To.
        u = 1 - (1 - u) * (1 - u);
        return Vector3.Lerp(_hop, To, u);
    }

    static Vector3 Arc(Vector3 a, Vector3 b, float apex, float u)
    {
        var p = Vector3.Lerp(a, b, u);
        // The parabola adds exactly the apex at the midpoint, since 4 * 0.5 * 0.5 = 1, and adds
        // nothing at either end.
        p.Y = float.Lerp(a.Y, b.Y, u) + 4f * apex * u * (1 - u);
        return p;
    }
}

/// One wreck chest's standing in the save: where it lies, which way it is turned, and whether it
/// was opened and emptied.
public sealed class SavedWreckChest
{
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
    public int Rotation { get; set; }
    public bool Opened { get; set; }
    public bool Looted { get; set; }
}
