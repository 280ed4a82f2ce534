/*
 * Builds the voxel bodies of four vehicles and turns them into blueprints. Each body is laid out
 * from metre measures converted to 0.125 m cells and cached by kind. Factory paints the
 * non-spinning parts of a cached shape into a MicroCanvas and reads every solid cell back,
 * mirrored along x. While reading, it drops cells in the balloon flue, past the propeller and
 * inside the sail frame's keep-out. Wheels and the propeller are not painted there; they are
 * recorded as separate data so PaintWheel and PaintPropeller can draw them later through a
 * VehicleBrush, alongside the mast, spars, sail, pennant and lantern painters. The catboat hull
 * comes from the Beam, Sheer, HalfBreadth and InHull curves at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Belnozo.Core;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Rendering;

public static class VehicleBodies
{
    /// <summary>
    /// Per-kind cache filled lazily by For, so each kind's shape is built once and the same
    /// VehicleShape instance is handed to every later caller, Factory included.
    /// </summary>
    private static readonly Dictionary<VehicleKind, VehicleShape> Made = new();

    /// <summary>
    /// At 0.125 m per cell there are eight cells to the metre.
    /// </summary>
    public const float CellMetres = 0.125f;

    /// <summary>
    /// Rounds to the nearest cell, with midpoints going to the even neighbour as MathF.Round does
    /// by default: 3.4 m is 27.2 and gives 27, 0.7 m is 5.6 and gives 6, and 0.42 m is 3.36 and
    /// gives 3.
    /// </summary>
    private static int Cells(float metres) => (int)MathF.Round(metres / CellMetres);

    public static VehicleShape For(VehicleKind kind)
    {
        if (Made.TryGetValue(kind, out var shape)) return shape;
        // Any kind other than Balloon, Plane or Boat, Car included, falls through to the motor
        // car.
        shape = kind switch
        {
            VehicleKind.Balloon => Balloon(),
            VehicleKind.Plane => Biplane(),
            VehicleKind.Boat => Catboat(),
            _ => ModelT(),
        };
        Made[kind] = shape;
        return shape;
    }

    /// <summary>
    /// Builds a new four-element array on each read.
    /// </summary>
    public static IEnumerable<VehicleKind> All => new[] { VehicleKind.Car, VehicleKind.Balloon, VehicleKind.Plane, VehicleKind.Boat };

    /// <summary>
    /// Grows the blueprint's declared spans until they hold every cell, the sail frame and every
    /// lantern, giving a box big enough to paint into. A cell at X = 50 forces x to at least 51,
    /// since an index becomes a count by adding one.
    /// </summary>
    public static (int x, int y, int z) Span(VehicleBlueprint machine)
    {
        // Starting from the declared spans means the result is never smaller than them, even when
        // there are no cells.
        int x = machine.SpanX, y = machine.SpanY, z = machine.SpanZ;
        foreach (var c in machine.Cells)
        {
            x = Math.Max(x, c.X + 1);
            y = Math.Max(y, c.Y + 1);
            z = Math.Max(z, c.Z + 1);
        }
        if (machine.Sail is { } sail)
        {
            var f = SailFrame.Of(sail);
            // The extra margins leave room for the mast's side cells at MastX + 1 and MastZ + 1
            // and for the copper cap above the masthead.
            x = Math.Max(x, f.MastX + 2);
            y = Math.Max(y, f.Masthead + 3);
            z = Math.Max(z, f.MastZ + 2);
        }
        foreach (var l in machine.Lanterns)
        {
            // Lanterns get two cells of margin in x and z and one in y beyond their anchor.
            x = Math.Max(x, l.X + 2);
            y = Math.Max(y, l.Y + 1);
            z = Math.Max(z, l.Z + 2);
        }
        return (x, y, z);
    }

    /// The machine's own lanterns, painted cell by cell.
    public static void PaintLanterns(VehicleBrush brush, VehicleBlueprint machine)
    {
        // Each lantern's cells come from ShipLantern.Cells and go straight through the brush, so
        // later writes to the same cell win.
        foreach (var lantern in machine.Lanterns)
        foreach (var (x, y, z, block) in ShipLantern.Cells(lantern)) brush.Set(x, y, z, block);
    }

    /// The balloon is ridden standing in its basket; everything else is ridden seated.
    public static RidePose RidePoseFor(VehicleKind kind) =>
        kind == VehicleKind.Balloon ? RidePose.Standing : RidePose.Seated;

    /// <summary>
    /// Draws a disc in the x–y plane centred on (cx, cy), repeated in width layers along z starting
    /// at cz. It paints an iron rim where the distance from the centre is in (radius − 1.2,
    /// radius], a wooden band inside that down to radius − 2.6, then an iron hub, then wooden
    /// spokes, each step overwriting the last.
    /// </summary>
    private static void Wheel(VehicleBrush canvas, int cx, int cy, int cz, int radius, int width)
    {
        // The loop variable named y actually walks the z layers from cz to cz + width − 1.
        for (int y = cz; y < cz + width; y++)
        {
            for (int a = -radius; a <= radius; a++)
                for (int b = -radius; b <= radius; b++)
                {
                    float r = MathF.Sqrt(b * b + a * a);
                    if (r <= radius && r > radius - 1.2f) canvas.Set(cx + b, cy + a, y, BlockType.ForgeIron);
                    else if (r <= radius - 1.2f && r > radius - 2.6f) canvas.Set(cx + b, cy + a, y, BlockType.ForgeWood);
                }
            // The hub is every cell with b² + a² ≤ 5, a plus-shaped patch of 21 cells reaching two
            // from the centre, painted over the rim bands.
            for (int a = -2; a <= 2; a++)
                for (int b = -2; b <= 2; b++)
                    if (b * b + a * a <= 5) canvas.Set(cx + b, cy + a, y, BlockType.ForgeIron);
            // Twelve spokes 30° apart are painted last, so they overwrite hub cells they cross.
            for (int spoke = 0; spoke < 12; spoke++)
            {
                float angle = spoke * MathF.PI * 2f / 12f;
                float ca = MathF.Cos(angle), sa = MathF.Sin(angle);
                // Spokes run from 1.6 out to just short of radius − 1.8. At the car's radius of 3
                // the bound is 1.2, so the loop never runs and those wheels have no spokes.
                for (float d = 1.6f; d < radius - 1.8f; d += 0.4f)
                    canvas.Set(cx + (int)MathF.Round(ca * d), cy + (int)MathF.Round(sa * d), y, BlockType.ForgeWood);
            }
        }
    }

    // ---- The Factory reads the code back -----------------------------------
    //
    // `For` stays the only place a vehicle's shape is written, and Factory
    // replays it into a blueprint, mirrored along x.

    public static VehicleBlueprint Factory(VehicleKind kind)
    {
        // Reads the cached shape, so Factory always agrees with For.
        var shape = For(kind);
        // Flips x as SpanX − 1 − x after truncating the float toward zero. For the car, SpanX is
        // 29, so x = 3 becomes 25.
        int Mirror(float x) => shape.SpanX - 1 - (int)x;

        // Each size is the span rounded up to a whole number of 32s, counted in 32s. A span of 54
        // gives (53 / 32) + 1 = 2, so the canvas can be larger than the shape and the read-back
        // loop below scans the padding too.
        var canvas = new MicroCanvas((shape.SpanX - 1) / 32 + 1, (shape.SpanY - 1) / 32 + 1, (shape.SpanZ - 1) / 32 + 1);
        var brush = new VehicleBrush(canvas, 0, 0);
        // Only static parts are painted. Rolling wheels and the whirling propeller stay off the
        // canvas and are recorded further down as wheel and propeller data.
        foreach (var part in shape.Parts)
            if (part.Spin == VehicleSpin.None) part.Paint(brush);

        var cells = new List<VehicleCellData>();
        // The vent test compares raw canvas coordinates, so ventX is left unmirrored, unlike the
        // propeller and sail tests below. For the balloon the vent is at (23, 18, 23) and flueTop
        // is 0.9 × 65 = 58.5, so the column x = z = 23 from y = 18 to 58 is kept empty.
        bool balloon = kind == VehicleKind.Balloon;
        int ventX = (int)shape.Vent.X;
        int ventZ = (int)shape.Vent.Z;
        int ventY = (int)shape.Vent.Y;
        float flueTop = shape.SpanY * 0.9f;
        // With several whirling parts, the last one sets the limit.
        int? propellerLimit = null;
        foreach (var part in shape.Parts)
            if (part.Spin == VehicleSpin.Whirl) propellerLimit = Mirror(part.Hub.X) - 2;

        // The sail is copied with its x mirrored so that its frame matches the mirrored cells;
        // every other field is copied as is.
        var sail = shape.Sail is { } source
            ? new VehicleSailData
            {
                Style = source.Style,
                X = Mirror(source.X),
                Y = source.Y,
                Z = source.Z,
                MastHeight = source.MastHeight,
                BoomHeight = source.BoomHeight,
                Boom = source.Boom,
                Cloth = source.Cloth,
            }
            : null;
        // Built from the mirrored copy, so KeepOut below is asked in mirrored coordinates.
        SailFrame? frame = sail is null ? null : SailFrame.Of(sail);

        // Scanning y, then z, then raw x leaves the cell list ordered by layer, then row, then
        // unmirrored column.
        for (int y = 0; y < canvas.SizeY; y++)
            for (int z = 0; z < canvas.SizeZ; z++)
                for (int x = 0; x < canvas.SizeX; x++)
                {
                    var block = canvas.Get(x, y, z);
                    if (block == BlockType.Air) continue;
                    // The balloon's flue above the burner stays open.
                    if (balloon && x == ventX && z == ventZ && y >= ventY && y <= flueTop) continue;
                    if (propellerLimit is int limit && Mirror(x) > limit) continue;
                    if (frame is { } f && f.KeepOut(Mirror(x), y, z)) continue;
                    // Cells are stored with mirrored x, so the blueprint faces the opposite way
                    // along x from the canvas.
                    cells.Add(new VehicleCellData { X = Mirror(x), Y = y, Z = z, Block = block });
                }

        // The id is the kind's enum name in lower case, such as "balloon". Every point has its x
        // mirrored and its y and z truncated by the int cast, and only the balloon gets a burner.
        var machine = new VehicleBlueprint
        {
            Id = kind.ToString().ToLowerInvariant(),
            Name = shape.Name,
            Kind = kind,
            Cells = cells,
            SpanX = shape.SpanX,
            SpanY = shape.SpanY,
            SpanZ = shape.SpanZ,
            SeatX = Mirror(shape.Seat.X),
            SeatY = (int)shape.Seat.Y,
            SeatZ = (int)shape.Seat.Z,
            VentX = Mirror(shape.Vent.X),
            VentY = (int)shape.Vent.Y,
            VentZ = (int)shape.Vent.Z,
            SpeedMultiplier = shape.SpeedMultiplier,
            Flies = shape.Flies,
            ClimbMetres = shape.ClimbMetres,
            Burner = kind == VehicleKind.Balloon,
            TipLeftX = Mirror(shape.TipLeft.X),
            TipLeftY = (int)shape.TipLeft.Y,
            TipLeftZ = (int)shape.TipLeft.Z,
            TipRightX = Mirror(shape.TipRight.X),
            TipRightY = (int)shape.TipRight.Y,
            TipRightZ = (int)shape.TipRight.Z,
            TipLowLeftX = Mirror(shape.TipLowLeft.X),
            TipLowLeftY = (int)shape.TipLowLeft.Y,
            TipLowLeftZ = (int)shape.TipLowLeft.Z,
            TipLowRightX = Mirror(shape.TipLowRight.X),
            TipLowRightY = (int)shape.TipLowRight.Y,
            TipLowRightZ = (int)shape.TipLowRight.Z,
            EngineX = Mirror(shape.Engine.X),
            EngineY = (int)shape.Engine.Y,
            EngineZ = (int)shape.Engine.Z,
            Sail = sail,
            Lanterns = shape.Lanterns.Select(l => new VehicleLanternData { X = Mirror(l.X), Y = l.Y, Z = l.Z, Chain = l.Chain }).ToList(),
            LoopSound = shape.LoopSound,
            StartSound = shape.StartSound,
            StopSound = shape.StopSound,
        };

        // Parts with Spin None have already been baked into cells and are skipped here.
        foreach (var part in shape.Parts)
        {
            switch (part.Spin)
            {
                case VehicleSpin.Roll:
                    // Z converts the hub's centre back to the wheel's first z layer. For the car's
                    // starboard wheels the hub z is 11 + 2 × 0.5 = 12, and 12 − 1 gives 11, the
                    // same z the wheel was painted from.
                    machine.Wheels.Add(new VehicleWheelData
                    {
                        X = Mirror(part.Hub.X),
                        Y = (int)part.Hub.Y,
                        Z = (int)MathF.Round(part.Hub.Z - part.Width * 0.5f),
                        Radius = part.Radius,
                        Width = part.Width,
                    });
                    break;
                case VehicleSpin.Whirl:
                    // Only one propeller is kept; if several parts whirl, the last overwrites the
                    // rest.
                    machine.Propeller = new VehiclePropellerData
                    {
                        X = Mirror(part.Hub.X),
                        Y = (int)part.Hub.Y,
                        Z = (int)part.Hub.Z,
                        Radius = part.Radius,
                    };
                    break;
            }
        }
        return machine;
    }

    /// A wheel, with its radius and width held to sane bounds.
    public static void PaintWheel(VehicleBrush brush, VehicleWheelData wheel)
        => Wheel(brush, wheel.X, wheel.Y, wheel.Z, Math.Clamp(wheel.Radius, 2, 12), Math.Clamp(wheel.Width, 1, 6));

    /// A propeller, with its radius held to sane bounds.
    public static void PaintPropeller(VehicleBrush brush, VehiclePropellerData prop)
        => Propeller(brush, prop.X, prop.Y, prop.Z, Math.Clamp(prop.Radius, 2, 16));

    // ---- Sailing vehicles ---------------------------------------------------

    /// The mast the rig hangs from, thickened up to the jaw, with a copper cap.
    public static void PaintMast(VehicleBrush brush, VehicleSailData sail)
    {
        // From the step up to the masthead the mast is one cell thick. Up to JawY it is widened to
        // a plus of five cells by adding the four neighbours in x and z.
        var s = SailFrame.Of(sail);
        for (int y = s.StepY; y <= s.Masthead; y++)
        {
            brush.Set(s.MastX, y, s.MastZ, BlockType.ForgeWood);
            if (y <= s.JawY)
            {
                brush.Set(s.MastX + 1, y, s.MastZ, BlockType.ForgeWood);
                brush.Set(s.MastX - 1, y, s.MastZ, BlockType.ForgeWood);
                brush.Set(s.MastX, y, s.MastZ + 1, BlockType.ForgeWood);
                brush.Set(s.MastX, y, s.MastZ - 1, BlockType.ForgeWood);
            }
        }
        // The copper cap sits one cell above the masthead on the mast's axis.
        brush.Set(s.MastX, s.Masthead + 1, s.MastZ, BlockType.ForgeCopper);
    }

    /// The spars: the boom along the foot, and the gaff along the head.
    public static void PaintSpars(VehicleBrush brush, VehicleSailData sail)
    {
        var s = SailFrame.Of(sail);
        // The boom is two cells deep, at BoomY and BoomY − 1, for every u from 1 to Boom, placed
        // in x by XAt.
        for (int u = 1; u <= s.Boom; u++)
        {
            brush.Set(s.XAt(u), s.BoomY, s.MastZ, BlockType.ForgeWood);
            brush.Set(s.XAt(u), s.BoomY - 1, s.MastZ, BlockType.ForgeWood);
        }
        // Seeding prev with the first gaff height makes the first column a single cell.
        int prev = s.GaffY(1);
        for (int u = 1; u <= s.PeakU; u++)
        {
            int y = s.GaffY(u);
            // Each column is filled from the previous gaff height to this one, so the gaff stays
            // joined where it climbs. A step from 20 to 22 fills 20, 21 and 22 at that u.
            for (int gy = Math.Min(prev, y); gy <= Math.Max(prev, y); gy++)
                brush.Set(s.XAt(u), gy, s.MastZ, BlockType.ForgeWood);
            prev = y;
        }
    }

    /// The cloth in the sail's colour, optionally limited to a window of the canvas.
    public static void PaintSail(VehicleBrush brush, VehicleSailData sail,
        int fromU = 2, int toU = int.MaxValue, int fromY = int.MinValue, int toY = int.MaxValue)
    {
        var s = SailFrame.Of(sail);
        // The window is clamped to u from 2 to Boom and y from one above the boom to the peak, so
        // the defaults give the whole sail. A window that misses that range paints nothing, and
        // only cells where Cloth says yes are set.
        for (int u = Math.Max(2, fromU); u <= Math.Min(s.Boom, toU); u++)
            for (int y = Math.Max(s.BoomY + 1, fromY); y <= Math.Min(s.PeakY, toY); y++)
                if (s.Cloth(u, y)) brush.Set(s.XAt(u), y, s.MastZ, sail.Cloth);
    }

    /// The house pennant at the masthead.
    public static void PaintPennant(VehicleBrush brush, VehicleSailData sail)
    {
        var s = SailFrame.Of(sail);
        // Seven red cells run toward lower x from beside the mast at the masthead, and the three
        // nearest the mast are doubled one cell below.
        for (int k = 0; k < 7; k++)
        {
            brush.Set(s.MastX - 1 - k, s.Masthead, s.MastZ, BlockType.AwningRed);
            if (k < 3) brush.Set(s.MastX - 1 - k, s.Masthead - 1, s.MastZ, BlockType.AwningRed);
        }
    }

    /// Mast, spars, cloth and pennant, whole.
    public static void PaintSailRig(VehicleBrush brush, VehicleSailData sail)
    {
        // Order matters where parts overlap: each later painter overwrites the earlier ones.
        PaintMast(brush, sail);
        PaintSpars(brush, sail);
        PaintSail(brush, sail);
        PaintPennant(brush, sail);
    }

    /// <summary>
    /// Draws two opposed blades in the y–z plane at x = cx, one going up and one going down in y,
    /// then a copper hub over their roots.
    /// </summary>
    private static void Propeller(VehicleBrush canvas, int cx, int cy, int cz, int radius)
    {
        for (int side = 0; side < 2; side++)
        {
            float sign = side == 0 ? 1f : -1f;
            // Blade cells step out in 0.4 increments from 1.5 to the radius. Each step sets a cell
            // on the hub's z and a second one offset in z by round(1.6 × width), mirrored for the
            // lower blade.
            for (float t = 1.5f; t <= radius; t += 0.4f)
            {
                // Width tapers from 1 toward 0.55 at the tip. At the biplane's radius of 6 it goes
                // from 0.89 at t = 1.5 to 0.56 at t = 5.9, so the z offset rounds to 1 the whole
                // way and each blade is two cells thick.
                float width = 1f - (t / radius) * 0.45f;
                canvas.Set(cx, cy + (int)MathF.Round(sign * t), cz + (int)MathF.Round(sign * width * 1.6f), BlockType.ForgeWood);
                canvas.Set(cx, cy + (int)MathF.Round(sign * t), cz, BlockType.ForgeWood);
            }
        }
        // The hub is painted last, so it covers the blade roots.
        canvas.Ellipsoid(cx, cy, cz, 1, 2, 2, BlockType.ForgeCopper);
    }

    /// A small four-wheeled cabin car.
    static VehicleShape ModelT()
    {
        // In cells: length 27, width 15, body 13, wheel radius 3, nose 6 and tail 21. Axle height
        // equals the wheel radius, so wheel bottoms touch y = 0. The starboard wheels start at z
        // 11 and span 11–12, while the port ones span 0–1. Width is used only for SpanY.
        int length = Cells(3.4f);
        int width = Cells(1.9f);
        int body = Cells(1.6f);
        int wheelRadius = Cells(0.42f);
        int wheelWidth = 2;
        int axle = wheelRadius;
        int nose = Cells(0.7f);
        int tail = length - Cells(0.7f);
        int port = 0;
        int starboard = body - wheelWidth;

        var parts = new List<VehiclePart>
        {
            new()
            {
                Name = "chassis",
                Paint = canvas =>
                {
                // Frame rails, floor to sill.
                canvas.Box(nose - Cells(0.25f), tail + Cells(0.25f), axle - 1, axle, Cells(0.25f), body - 3, BlockType.Metal);
                // The floor sits at 3 + 4 = 7.
                int floorY = axle + Cells(0.55f);
                // The bonnet spans x 1–11 and z 2–10. A copper radiator is then painted in front
                // of it at x 0–1, one cell narrower on each side.
                canvas.RoundedBox(Cells(0.125f), Cells(1.35f), axle + 1, floorY, Cells(0.25f), body - 3, 1.2f, BlockType.Dark);
                canvas.Box(0, Cells(0.125f), axle + 1, floorY, Cells(0.25f) + 1, body - 3 - 1, BlockType.ForgeCopper);
                // Lamps at the nose.
                foreach (int side in new int[] { Cells(0.25f), body - 3 })
                {
                    // One lamp on each side at x = 2, each with a metal stalk beneath it.
                    canvas.Ellipsoid(2, floorY + 2, side, 2, 2, 2, BlockType.ForgeCopper);
                    canvas.Set(2, floorY + 1, side, BlockType.Metal);
                }

                // Cabin: windscreen glass, leather seat, canvas roof.
                int cabinStart = Cells(1.35f) + 1;
                // The cabin runs from x 12 to 21, with the sill at 3 + 8 = 11.
                int cabinEnd = tail;
                int sill = axle + Cells(1.05f);
                canvas.RoundedBox(cabinStart, cabinEnd, axle + 1, sill, Cells(0.25f), body - 3, 1.5f, BlockType.Dark);
                // Hollowing with Air must follow the solid cabin box, and the seat and glass must
                // follow the hollowing, or they would be erased.
                canvas.Box(cabinStart + 1, cabinEnd - 1, axle + 3, sill, Cells(0.25f) + 1, body - 3 - 1, BlockType.Air);
                canvas.Box(cabinStart + Cells(0.5f), cabinEnd - 1, axle + 2, axle + 3, Cells(0.25f) + 1, body - 3 - 1, BlockType.Leather);
                canvas.Box(cabinStart, cabinStart, axle + 4, sill + 3, Cells(0.25f) + 1, body - 3 - 1, BlockType.Glass);
                // The roof slab sits at y 14–15, carried by the four pillars.
                canvas.Box(cabinStart, cabinEnd, sill + 3, sill + 4, Cells(0.25f), body - 3, BlockType.Canvas);
                foreach (int pillar in new int[] { cabinStart, cabinEnd })
                    foreach (int side in new int[] { Cells(0.25f), body - 3 })
                        canvas.Box(pillar, pillar, axle + 4, sill + 3, side, side, BlockType.Dark);

                // Steering column and wheel.
                canvas.Capsule(
                    new System.Numerics.Vector3(cabinStart + 3, axle + 3, body * 0.5f),
                    new System.Numerics.Vector3(cabinStart + 5, axle + 7, body * 0.5f),
                    0.6f, 0.6f, BlockType.Metal);
                // Twelve dark-plank points make the steering-wheel rim, a tilted ellipse centred
                // at x = cabinStart + 5, y = axle + 7 and the body's mid z. It spans about 2 cells
                // in y and z but under one in x.
                for (int k = 0; k < 12; k++)
                {
                    float a = k * MathF.PI * 2 / 12;
                    canvas.Set(cabinStart + 5 + (int)MathF.Round(MathF.Cos(a) * 0.8f), axle + 7 + (int)MathF.Round(MathF.Sin(a) * 2f), (int)MathF.Round(body * 0.5f + MathF.Cos(a) * 2f), BlockType.DarkPlank);
                }

                // Axles run out to the wheels.
                canvas.Capsule(new System.Numerics.Vector3(Cells(1f), axle - 1, Cells(0.25f)), new System.Numerics.Vector3(tail + 2, axle - 1, Cells(0.25f)), 0.7f, 0.7f, BlockType.Metal);
                // Cross members at the front and rear axle lines span the whole body width, from
                // port to body − 1.
                foreach (int xx in new int[] { nose, tail })
                    canvas.Box(xx - 1, xx + 1, axle - 1, axle + 1, port, body - 1, BlockType.Metal);
                }
            },
        };

        // One wheel at each corner of the axle lines, at z 0 or 11 with width 2, together covering
        // the 13-cell body width.
        var corners = new (string name, int x, int z)[]
        {
            ("wheel_fl", nose, port),
            ("wheel_fr", nose, starboard),
            ("wheel_rl", tail, port),
            ("wheel_rr", tail, starboard),
        };
        // Each wheel's Hub is placed at its centre in z, wz + 1, which Factory converts back to
        // wz.
        foreach (var (name, wx, wz) in corners)
        {
            parts.Add(new VehiclePart
            {
                Name = name,
                Paint = canvas => Wheel(canvas, wx, axle, wz, wheelRadius, wheelWidth),
                Hub = new System.Numerics.Vector3(wx, axle, wz + wheelWidth * 0.5f),
                Spin = VehicleSpin.Roll,
                Radius = wheelRadius,
                Width = wheelWidth,
            });
        }

        // The seat resolves to (17, 7, 6.5) and the engine to (6, 8, 6.5), both given in
        // unmirrored canvas x.
        return new VehicleShape
        {
            Kind = VehicleKind.Car,
            Name = "Motor Car",
            SpanX = length + 2,
            SpanY = width + 6,
            SpanZ = body,
            Parts = parts,
            Seat = new System.Numerics.Vector3(Cells(2.1f), axle + 4, body * 0.5f),
            Vent = new System.Numerics.Vector3(tail + 2, axle - 1, 1f),
            Engine = new System.Numerics.Vector3(Cells(0.7f), axle + Cells(0.6f), body * 0.5f),
            SpeedMultiplier = 2.4f,
            LoopSound = "car_idle",
            StartSound = "car_start",
            StopSound = "car_stop",
        };
    }

    /// A striped envelope above a wicker basket and burner ring.
    static VehicleShape Balloon()
    {
        // In cells: basket 9, envelope radius 21, gap 11, centre 23, envelope centre height 41,
        // breadth 47 and height 65.
        int basket = Cells(1.1f);
        int envelopeR = Cells(2.6f);
        int gap = Cells(1.4f);
        int centre = envelopeR + 2;
        int basketY = 0;
        int envelopeY = basket + gap + envelopeR;
        int breadth = envelopeR * 2 + 5;
        int height = envelopeY + envelopeR + 3;

        var parts = new List<VehiclePart>
        {
            new()
            {
                Name = "basket",
                Paint = canvas =>
                {
                // The rim half-width is 4, so the basket covers x and z 19–27 and is hollowed
                // above y = 2.
                int rim = Cells(0.55f);
                canvas.Box(centre - rim, centre + rim, basketY, basketY + basket, centre - rim, centre + rim, BlockType.ForgeWood);
                canvas.Box(centre - rim + 1, centre + rim - 1, basketY + 2, basketY + basket + 1, centre - rim + 1, centre + rim - 1, BlockType.Air);
                canvas.Box(centre - rim, centre + rim, basketY + basket, basketY + basket, centre - rim, centre + rim, BlockType.Leather);
                // Corner posts up to the burner.
                foreach (int px in new int[] { centre - rim, centre + rim })
                    foreach (int pz in new int[] { centre - rim, centre + rim })
                        canvas.Box(px, px, basketY + basket, basketY + basket + gap - 2, pz, pz, BlockType.ForgeIron);

                // Burner ring.
                int ringY = basketY + basket + gap - 3;
                // The burner ring sits at y 17 as 24 copper points at radius 2.5 around the
                // centre, just under the iron posts that stop at y 18.
                for (int k = 0; k < 24; k++)
                {
                    float a = k * MathF.PI * 2f / 24f;
                    canvas.Set(centre + (int)MathF.Round(MathF.Cos(a) * 2.5f), ringY, centre + (int)MathF.Round(MathF.Sin(a) * 2.5f), BlockType.ForgeCopper);
                }

                // Ropes from the basket rim to the envelope.
                for (int k = 0; k < 8; k++)
                {
                    // Eight ropes run from the basket's rim circle at y 9 up to points at 0.55 of
                    // the envelope radius, at y = 41 − 15.75.
                    float a = k * MathF.PI * 2f / 8f;
                    var from = new System.Numerics.Vector3(centre + MathF.Cos(a) * rim, basketY + basket, centre + MathF.Sin(a) * rim);
                    var to = new System.Numerics.Vector3(centre + MathF.Cos(a) * envelopeR * 0.55f, envelopeY - envelopeR * 0.75f, centre + MathF.Sin(a) * envelopeR * 0.55f);
                    canvas.Capsule(from, to, 0.5f, 0.5f, BlockType.Leather);
                }
                }
            },
            new()
            {
                Name = "envelope",
                Paint = canvas =>
                {
                // The envelope is built layer by layer as a shell 1.6 cells thick. The top half is
                // a hemisphere, and below the equator the radius is also scaled by 0.35 + 0.65 ×
                // (1 + t), narrowing toward the bottom.
                for (int dy = -envelopeR; dy <= envelopeR; dy++)
                {
                    float t = (float)dy / envelopeR;
                    float round = MathF.Sqrt(MathF.Max(0f, 1f - t * t));
                    float profile = t >= 0f ? round : round * (0.35f + 0.65f * (1f + t));
                    // At dy = −10, t is −0.476, the sphere factor is 0.879 and the narrowing is
                    // 0.691, so the ring radius is round(21 × 0.607) = 13. At dy = −21 the ring is
                    // 0 and the layer is skipped.
                    int ring = (int)MathF.Round(envelopeR * profile);
                    if (ring <= 0) continue;
                    for (int dz = -ring; dz <= ring; dz++)
                        for (int dx = -ring; dx <= ring; dx++)
                        {
                            float r = MathF.Sqrt(dx * dx + dz * dz);
                            if (r > ring || r < ring - 1.6f) continue;
                            // atan2 + π lies in 0…2π, and dividing by π/4 gives eight 45° gores.
                            // Even gores are red and odd ones cream, and the rare value 8, on the
                            // negative x axis, also counts as red.
                            int gore = (int)MathF.Floor((MathF.Atan2(dz, dx) + MathF.PI) / (MathF.PI / 4f));
                            canvas.Set(centre + dx, envelopeY + dy, centre + dz, gore % 2 == 0 ? BlockType.AwningRed : BlockType.LinenCream);
                        }
                }
                }
            },
        };

        return new VehicleShape
        {
            Kind = VehicleKind.Balloon,
            Name = "Hot Air Balloon",
            SpanX = breadth,
            SpanY = height,
            SpanZ = breadth,
            Parts = parts,
            Seat = new System.Numerics.Vector3(centre, basketY + 3, centre),
            Vent = new System.Numerics.Vector3(centre, basketY + basket + gap - 2, centre),
            SpeedMultiplier = 0.75f,
            Flies = true,
            ClimbMetres = 3.4f,
            LoopSound = "balloon_burn",
            StartSound = "balloon_ignite",
            StopSound = "balloon_out",
        };
    }

    /// A double-winged plane with struts, landing gear and a nose propeller.
    static VehicleShape Biplane()
    {
        // In cells: length 50, span 61, height 23, centre z 30, gear 4, lower wing at y 7, upper
        // wing at y 18, nose at x 3 and propeller radius 6.
        int length = Cells(6.2f);
        int span = Cells(7.6f);
        int height = Cells(2.9f);
        int centreZ = span / 2;
        int gear = Cells(0.55f);
        int lowerWingY = gear + Cells(0.35f);
        int upperWingY = gear + Cells(1.75f);
        int noseX = Cells(0.4f);
        int propRadius = Cells(0.75f);

        var parts = new List<VehiclePart>
        {
            new()
            {
                Name = "airframe",
                Paint = canvas =>
                {
                // Fuselage and engine cowl.
                int fuselage = Cells(0.32f);
                // The fuselage runs along the centreline from just behind the nose toward the
                // tail, and a metal cowl is laid over its first few cells.
                canvas.Capsule(
                    new System.Numerics.Vector3(noseX + 2, lowerWingY + fuselage + 1, centreZ),
                    new System.Numerics.Vector3(length - Cells(1f), lowerWingY + fuselage + 2, centreZ),
                    fuselage + 1.4f, fuselage * 0.5f, BlockType.Canvas);
                canvas.Capsule(
                    new System.Numerics.Vector3(noseX, lowerWingY + fuselage + 1, centreZ),
                    new System.Numerics.Vector3(noseX + 3, lowerWingY + fuselage + 1, centreZ),
                    fuselage + 1.5f, fuselage + 1.5f, BlockType.Metal);

                // Open cockpit.
                int cockpit = Cells(2.4f);
                // The cockpit opening covers x 19–25 and z 28–32, with a wooden windscreen row at
                // x 18.
                canvas.Box(cockpit, cockpit + Cells(0.7f), lowerWingY + fuselage + 3, lowerWingY + fuselage + 4, centreZ - 2, centreZ + 2, BlockType.Air);
                canvas.Box(cockpit - 1, cockpit - 1, lowerWingY + fuselage + 3, lowerWingY + fuselage + 4, centreZ - 2, centreZ + 2, BlockType.ForgeWood);

                // Wings and their struts.
                int chord = Cells(1.35f);
                // The lower wing spans x 12–23 and z 1–59. The upper one starts three cells
                // further forward, at x 9–20, and runs the full span from z 0 to 60.
                canvas.Box(Cells(1.5f), Cells(1.5f) + chord, lowerWingY, lowerWingY + 1, 1, span - 2, BlockType.Canvas);
                canvas.Box(Cells(1.1f), Cells(1.1f) + chord, upperWingY, upperWingY + 1, 0, span - 1, BlockType.Canvas);
                // Struts stand at z 3, 57, 19 and 41, two at each z, leaning forward from the
                // lower wing to the upper one.
                foreach (int z in new int[] { 3, span - 4, centreZ - Cells(1.4f), centreZ + Cells(1.4f) })
                {
                    canvas.Capsule(new System.Numerics.Vector3(Cells(1.6f), lowerWingY + 1, z), new System.Numerics.Vector3(Cells(1.3f), upperWingY, z), 0.5f, 0.5f, BlockType.ForgeWood);
                    canvas.Capsule(new System.Numerics.Vector3(Cells(2.5f), lowerWingY + 1, z), new System.Numerics.Vector3(Cells(2.2f), upperWingY, z), 0.5f, 0.5f, BlockType.ForgeWood);
                }

                // Tail fin and tailplane.
                int tail = length - Cells(1.1f);
                // Fin and tailplane start at x 41 and run to the last cell.
                canvas.Box(tail, length - 1, lowerWingY + 2, lowerWingY + Cells(0.8f), centreZ, centreZ, BlockType.Canvas);
                canvas.Box(tail, length - 1, lowerWingY + 2, lowerWingY + 3, centreZ - Cells(0.85f), centreZ + Cells(0.85f), BlockType.Canvas);

                // Landing gear and tail skid.
                foreach (int z in new int[] { centreZ - Cells(0.7f), centreZ + Cells(0.7f) })
                {
                    // Two gear legs run down to metal skids at y 0–1, and a single skid runs down
                    // from near the tail.
                    canvas.Capsule(new System.Numerics.Vector3(Cells(1.7f), lowerWingY, z), new System.Numerics.Vector3(Cells(1.9f), 1f, z), 0.6f, 0.6f, BlockType.ForgeWood);
                    canvas.Box(Cells(1.5f), Cells(2.3f), 0, 1, z - 1, z + 1, BlockType.Metal);
                }
                canvas.Capsule(new System.Numerics.Vector3(length - Cells(0.9f), lowerWingY + 1, centreZ), new System.Numerics.Vector3(length - Cells(0.7f), 1f, centreZ), 0.5f, 0.5f, BlockType.ForgeWood);
                }
            },
            new()
            {
                Name = "propeller",
                Paint = canvas => Propeller(canvas, noseX - 2, lowerWingY + Cells(0.32f) + 1, centreZ, propRadius),
                Hub = new System.Numerics.Vector3(noseX - 2, lowerWingY + Cells(0.32f) + 1, centreZ),
                Spin = VehicleSpin.Whirl,
                Radius = propRadius,
            },
        };

        // The wingtip points feed TipLeft and the other tip fields. The upper tips resolve to x 9
        // + 5 = 14, y 18, at z 1 and 59, and Factory mirrors them like every other point.
        return new VehicleShape
        {
            Kind = VehicleKind.Plane,
            Name = "Biplane",
            SpanX = length + 2,
            SpanY = height + 2,
            SpanZ = span,
            Parts = parts,
            Seat = new System.Numerics.Vector3(Cells(2.6f), lowerWingY + Cells(0.32f) + 4, centreZ),
            Vent = new System.Numerics.Vector3(noseX + 3, lowerWingY + Cells(0.32f), centreZ - 2),
            TipLeft = new System.Numerics.Vector3(Cells(1.1f) + Cells(0.65f), upperWingY, 1f),
            TipRight = new System.Numerics.Vector3(Cells(1.1f) + Cells(0.65f), upperWingY, span - 2),
            TipLowLeft = new System.Numerics.Vector3(Cells(1.5f) + Cells(0.65f), lowerWingY, 2f),
            TipLowRight = new System.Numerics.Vector3(Cells(1.5f) + Cells(0.65f), lowerWingY, span - 3),
            SpeedMultiplier = 4.2f,
            Flies = true,
            ClimbMetres = 7f,
            LoopSound = "plane_idle",
            StartSound = "plane_start",
            StopSound = "plane_stop",
        };
    }

    /// A single-masted catboat: a painted hull with benches, a tiller, a
    /// stern lantern bracket and a gaff sail.
    static VehicleShape Catboat()
    {
        var parts = new List<VehiclePart>
        {
            new()
            {
                Name = "hull",
                Paint = canvas =>
                {
                // The hull is laid out in fixed cells: 44 stations along x, with t = x / 43
                // running from bow (0) to stern (1) and the centreline between z 11 and 12.
                for (int x = 0; x < 44; x++)
                {
                    float t = x / 43f;
                    // The deck height falls from 12 at the bow to 10 at the stern.
                    int deck = Sheer(t);
                    // Keel.
                    if (t >= 0.08f && t <= 0.97f)
                        for (int z = 10; z <= 12; z++) canvas.Set(x, 0, z, BlockType.AwningRed);
                    // Stem.
                    if (x <= 1)
                        for (int y = 1; y <= deck; y++) canvas.Set(x, y, 11, y <= 4 ? BlockType.AwningRed : BlockType.ForgeWood);
                    // Planking: red below the waterline, a dark stripe, white topsides.
                    for (int y = 1; y <= deck; y++)
                        for (int z = 0; z < 23; z++)
                        {
                            // At x = 0 Beam is 0, so nothing is inside the hull and the stem
                            // supplies the bow alone.
                            if (!InHull(t, y, z)) continue;
                            // A cell is skin if it falls outside the hull shrunk by 1.05 cells, or
                            // sits at either end station. Below that only the bilge interior up to
                            // y 3 is filled.
                            bool skin = !InHull(t, y, z, 1.05f) || x == 43 || x <= 1;
                            // Up to y 3 the skin and the bottom layer are red and the interior is
                            // wood. Above that only the skin is set: a dark stripe at y 4, wood at
                            // the deck edge and white between.
                            if (y <= 3)
                                canvas.Set(x, y, z, skin || y == 1 ? BlockType.AwningRed : BlockType.ForgeWood);
                            else if (skin)
                                canvas.Set(x, y, z, y == 4 ? BlockType.Dark : y == deck ? BlockType.ForgeWood : BlockType.White);
                        }
                    // Foredeck, and the coaming at its after edge.
                    if (t < 0.29f)
                    {
                        // The foredeck covers stations 0–12, since 12 / 43 ≈ 0.279 and 13 / 43 ≈
                        // 0.302. Station 13 carries the raised coaming instead.
                        for (int z = 0; z < 23; z++)
                            if (InHull(t, deck, z)) canvas.Set(x, deck, z, BlockType.ForgeWood);
                    }
                    else if (x == 13)
                    {
                        for (int z = 0; z < 23; z++)
                            if (InHull(t, deck, z, 1f)) canvas.Set(x, deck + 1, z, BlockType.ForgeWood);
                    }
                    // Side benches.
                    if (x >= 16 && x <= 40)
                    {
                        // Bench cells lie between 1 and 4.2 cells in from the hull side at y 7,
                        // measured by distance from the centreline.
                        float half = HalfBreadth(t, 7);
                        for (int z = 0; z < 23; z++)
                        {
                            float off = MathF.Abs(z + 0.5f - 11.5f);
                            if (off <= half - 1f && off > half - 4.2f) canvas.Set(x, 7, z, BlockType.ForgeWood);
                        }
                    }
                    // Thwart.
                    if (x == 30 || x == 31)
                        for (int z = 0; z < 23; z++)
                            if (InHull(t, 7, z, 1f)) canvas.Set(x, 7, z, BlockType.ForgeWood);
                }

                // Rudder and tiller.
                int sternDeck = Sheer(1f);
                // The stern deck is Sheer(1) = 10. The rudder reaches two cells aft (x 44–46) up
                // to y 5, and above that only x = 44 continues, up to y 11.
                for (int y = 0; y <= sternDeck + 1; y++)
                {
                    int reach = y <= 5 ? 2 : 0;
                    for (int x = 44; x <= 44 + reach; x++)
                        canvas.Set(x, y, 11, y <= 3 ? BlockType.AwningRed : BlockType.ForgeWood);
                }
                // The tiller runs forward from the rudder head at x 44.5 to x 36 along the
                // centreline.
                canvas.Capsule(new System.Numerics.Vector3(44.5f, sternDeck + 1.5f, 11.5f), new System.Numerics.Vector3(36f, sternDeck + 0.5f, 11.5f), 0.55f, 0.55f, BlockType.ForgeWood);

                // Copper fittings on the foredeck.
                int bowDeck = Sheer(2 / 43f);
                // Both deck heights round to 12, so the fittings sit at y 13. The four around (6,
                // 11) ring the mast step the sail is given below.
                canvas.Set(2, bowDeck + 1, 11, BlockType.ForgeCopper);
                int mastDeck = Sheer(6 / 43f);
                canvas.Set(8, mastDeck + 1, 11, BlockType.ForgeCopper);
                canvas.Set(4, mastDeck + 1, 11, BlockType.ForgeCopper);
                canvas.Set(6, mastDeck + 1, 13, BlockType.ForgeCopper);
                canvas.Set(6, mastDeck + 1, 9, BlockType.ForgeCopper);

                // Stern lantern post and bracket.
                for (int y = sternDeck + 1; y <= 16; y++) canvas.Set(43, y, 5, BlockType.ForgeWood);
                // The bracket runs at y 16 from the post at x 43 to an iron tip at x 48, the point
                // given to the lantern below. Together with the rudder, this is why SpanX reaches
                // 51.
                for (int x = 43; x <= 48; x++) canvas.Set(x, 16, 5, x == 48 ? BlockType.ForgeIron : BlockType.ForgeWood);
                canvas.Set(44, 15, 5, BlockType.ForgeWood);
                }
            },
        };

        // The catboat's numbers are given directly in cells rather than through Cells. The vent
        // and the sail's step share x 6 and z 11.
        return new VehicleShape
        {
            Kind = VehicleKind.Boat,
            Name = "Catboat",
            SpanX = 51,
            SpanY = 54,
            SpanZ = 23,
            Parts = parts,
            Seat = new System.Numerics.Vector3(30f, 8f, 11f),
            Vent = new System.Numerics.Vector3(6f, 4f, 11f),
            Sail = new VehicleSailData { X = 6, Y = 4, Z = 11, MastHeight = 46, BoomHeight = 14, Boom = 38, Cloth = BlockType.LinenCream },
            Lanterns = new List<VehicleLanternData> { new() { X = 48, Y = 16, Z = 5, Chain = 2 } },
            SpeedMultiplier = 2.7f,
            LoopSound = "boat_sail",
            StartSound = "boat_start",
            StopSound = "boat_stop",
        };
    }

    /// The hull's breadth along its length, as a fraction of the widest beam.
    internal static float Beam(float t)
    {
        // The fore half rises from 0 at the bow as sin(πt) raised to 0.62, reaching 1 at midships.
        // The aft half eases down to 1 − 0.16 = 0.84 at the stern.
        if (t < 0.5f) return MathF.Pow(MathF.Sin(MathF.PI * t), 0.62f);
        float u = (t - 0.5f) / 0.5f;
        return 1f - 0.16f * u * u;
    }

    /// The deck height along the hull, rising towards the bow.
    internal static int Sheer(float t) => (int)MathF.Round(10f + 2.2f * (1f - t) * (1f - t));

    /// Half the hull's breadth at a point along it and a height in it.
    internal static float HalfBreadth(float t, int y)
    {
        // Rise goes from 0 at y = 1 to 1 at the deck and is clamped outside that range. The deck
        // is never below 10, so the divisor is never zero.
        int deck = Sheer(t);
        float rise = Math.Clamp((y - 1f) / (deck - 1f), 0f, 1f);
        // The bottom is 64 % as wide as the deck line. At midships on the deck this gives 11.5 × 1
        // × 1 − 0.25 = 11.25.
        return 11.5f * Beam(t) * (0.64f + 0.36f * MathF.Sqrt(rise)) - 0.25f;
    }

    /// <summary>
    /// Measures from each cell's centre, z + 0.5, to the centreline at 11.5, so z 0 and z 22 both
    /// sit 11 away. At midships on the deck every z from 0 to 22 is inside, and inset shrinks the
    /// hull to find the skin and deck edges.
    /// </summary>
    internal static bool InHull(float t, int y, int z, float inset = 0f) =>
        MathF.Abs(z + 0.5f - 11.5f) <= HalfBreadth(t, y) - inset;
}
