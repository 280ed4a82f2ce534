using System;
using System.Numerics;
using Belnozo.Items;

namespace Belnozo.World.Features;

/// <summary>A dungeon trap placed in a room: its mechanism, its place and when it acts.</summary>
public sealed class PlacedTrap {
    public TrapKind Kind { get; init; }
    public int Room { get; init; }
    public int Index { get; init; }
    /// <summary>World placement anchor: the geyser hole centre, the axe's pivot, or the
    /// crusher's near end edge-centre at the floor top.</summary>
    public Vector3 Anchor { get; init; }
    public int Rotation { get; init; }
    public float Period { get; init; }
    public float Phase { get; init; }
    public float Length { get; init; }
    public float Width { get; init; }
    public float Height { get; set; }
    public float SwingRadians { get; set; }
    public float Damage { get; set; }
    public float BaseDamage => Damage > 0 ? Damage
        : Kind == TrapKind.Axe ? 26f : Kind == TrapKind.Crusher ? 40f : 12f;
    public (int X, int Z) Slam => RoomTraps.Slam(Rotation);
    public bool AlongX => (Rotation & 1) == 0;
    /// <summary>Rotations 2 and 3 swing the axe the opposite way.</summary>
    public int AxeSign => (Rotation & 3) < 2 ? 1 : -1;
    /// <summary>World bounding box of the mechanism's full swept/extended volume.
    /// Built in <see cref="From"/>.</summary>
    public Vector3 SweepMin { get; private set; }
    public Vector3 SweepMax { get; private set; }

    /// <summary>Lift a dungeon part item into a placed trap; null if it isn't one.</summary>
    public static PlacedTrap? From(RoomTrap t, int room, int index, Vector3 origin) {
        string? kind = RoomTraps.KindOf(t);
        if (kind == null) return null;
        var trap = new PlacedTrap {
            Kind = kind == "axe" ? TrapKind.Axe : kind == "crusher" ? TrapKind.Crusher : TrapKind.Geyser,
            Room = room, Index = index, Anchor = origin + RoomTraps.Anchor(t),
            Rotation = t.Rotation & 3, Period = RoomTraps.PeriodOf(t), Phase = RoomTraps.PhaseOf(t),
            Length = RoomTraps.LengthOf(t), Width = RoomTraps.WidthOf(t)
        };
        trap.Height = trap.Kind == TrapKind.Crusher ? RoomTraps.HeightOf(t) : 0f;
        trap.SwingRadians = trap.Kind == TrapKind.Axe ? RoomTraps.SwingOf(t) * (MathF.PI / 180f) : 0f;
        trap.Damage = float.IsFinite(t.Damage) && t.Damage > 0 ? t.Damage : 0f;
        trap.MeasureSweep();
        return trap;
    }

    /// <summary>The world box the mechanism's volume sweeps over a full cycle.</summary>
    private void MeasureSweep() {
        switch (Kind) {
            case TrapKind.Geyser: {
                var (mn, mx) = TrapLaw.GeyserBox(this);
                SweepMin = mn; SweepMax = mx;
                break;
            }
            case TrapKind.Axe: {
                // Sample the swing and bound the pivot and the blade's corners.
                Vector3 mn = Anchor, mx = Anchor;
                // 49 samples evenly spread from -SwingRadians to +SwingRadians, both ends
                // included.
                for (int s = 0; s <= 48; s++) {
                    float a = SwingRadians * (2f * s / 48f - 1f);
                    var pose = TrapLaw.AxePoseAt(this, a);
                    foreach (Vector3 p in TrapLaw.AxeCorners(this, pose)) {
                        mn = Vector3.Min(mn, p);
                        mx = Vector3.Max(mx, p);
                    }
                }
                SweepMin = mn; SweepMax = mx;
                break;
            }
            default: {
                // Extension 0 and 1 give the head's two extremes; the head box is moved along only
                // one axis, so their union bounds every extension in between.
                var (nMn, nMx) = TrapLaw.CrusherHead(this, 0f);
                var (xMn, xMx) = TrapLaw.CrusherHead(this, 1f);
                SweepMin = Vector3.Min(nMn, xMn);
                SweepMax = Vector3.Max(nMx, xMx);
                break;
            }
        }
    }
}

/// <summary>The axe's orientation at one angle: pivot and the blade's three axes.</summary>
public readonly record struct AxePose(Vector3 Pivot, Vector3 Radial, Vector3 Tangent, Vector3 Normal, float Angle);

/// <summary>
/// The shared rules of the three dungeon-trap mechanisms — pure numbers on a
/// placed trap and its cycle.
/// </summary>
public static class TrapLaw {
    // Geyser timeline (fractions of the cycle).
    public const double GeyserSputterAt = 0.55;
    public const double GeyserEruptAt = 0.70;
    public const double GeyserDieAt = 0.94;
    // Crusher timeline.
    public const double CrusherRumbleAt = 0.45;
    public const double CrusherSlamAt = 0.55;
    public const double CrusherHoldAt = 0.61;
    public const double CrusherRetractAt = 0.74;
    // Axe blade size, and the head depth shared with the crusher.
    public const float BladeTall = 4f, BladeThick = 0.5f, HeadDepth = 2f;
    public const float RumbleShake = 0.08f;
    public const double DefaultDayLength = 600d;

    /// Seconds per actual cycle: the configured period adjusted so a whole number
    /// of cycles fits the day exactly.
    public static double EffectivePeriod(double period, double dayLength) {
        // A non-positive or non-finite day length falls back to DefaultDayLength.
        double day = dayLength > 0 && double.IsFinite(dayLength) ? dayLength : DefaultDayLength;
        // The period defaults to 3 when unusable and is floored at 0.5 seconds. Example: day 600,
        // period 7 gives round(85.7) = 86 cycles, so 600/86 ≈ 6.98 seconds.
        double p = Math.Max(0.5, period > 0 && double.IsFinite(period) ? period : 3);
        // At least one cycle, so a period longer than the day stretches to the whole day.
        int cycles = Math.Max(1, (int)Math.Round(day / p));
        return day / cycles;
    }

    /// Current cycle fraction in [0, 1) from the day clock (phase-offset, wrapped).
    public static double Cycle(PlacedTrap t, double clock, double dayLength) {
        // Phase is in cycle fractions, added after dividing by the period, so a phase of 0.25
        // shifts the cycle by a quarter whatever the period.
        double x = clock / EffectivePeriod(t.Period, dayLength) + t.Phase;
        // Subtracting the floor keeps the result in [0, 1) for negative clocks or phases as well.
        return x - Math.Floor(x);
    }

    /// Which cycle number the clock is in, so triggers fire once per pass.
    public static long CycleNumber(PlacedTrap t, double clock, double dayLength)
        => (long)Math.Floor(clock / EffectivePeriod(t.Period, dayLength) + t.Phase);

    public static GeyserStage GeyserStageAt(double c) => c >= GeyserDieAt ? GeyserStage.Die
        : c >= GeyserEruptAt ? GeyserStage.Erupt : c >= GeyserSputterAt ? GeyserStage.Sputter : GeyserStage.Idle;

    public static bool GeyserBurns(double c) => c >= GeyserEruptAt && c < GeyserDieAt;

    /// Eruption column height 0..1.
    public static float GeyserColumn(double c) {
        if (GeyserBurns(c)) return 1f;
        // After the burn the column falls linearly to 0 over the last 6% of the cycle. Example: c
        // = 0.97 gives 1 - 0.03/0.06 = 0.5.
        return c >= GeyserDieAt ? (float)Math.Clamp(1d - (c - GeyserDieAt) / (1d - GeyserDieAt), 0d, 1d) : 0f;
    }

    /// The eruption column's world box above the hole.
    public static (Vector3 Min, Vector3 Max) GeyserBox(PlacedTrap t) {
        // Width is the full side of a square footprint; Length is the column's rise above the
        // anchor.
        float h = t.Width * 0.5f;
        return (new Vector3(t.Anchor.X - h, t.Anchor.Y, t.Anchor.Z - h),
                new Vector3(t.Anchor.X + h, t.Anchor.Y + t.Length, t.Anchor.Z + h));
    }

    public static bool GeyserHits(PlacedTrap t, double c, Vector3 boxMin, Vector3 boxMax) {
        // Only the Erupt stage hurts; Sputter and the falling Die column never hit.
        if (!GeyserBurns(c)) return false;
        var (mn, mx) = GeyserBox(t);
        return Overlaps(boxMin, boxMax, mn, mx);
    }

    /// Signed angle from vertical; the axe pivots on the anchor and the blade
    /// hangs below it.
    public static float AxeAngle(PlacedTrap t, double c) =>
        t.AxeSign * t.SwingRadians * (float)Math.Sin(2 * Math.PI * c);

    public static AxePose AxePoseAt(PlacedTrap t, float angle) {
        float s = MathF.Sin(angle), co = MathF.Cos(angle);
        var ax = t.AlongX ? Vector3.UnitX : Vector3.UnitZ;
        var normal = t.AlongX ? Vector3.UnitZ : Vector3.UnitX;
        // Radial starts at the rest radial and rotates around the pivot. Tangent is
        // Normal × Radial.
        return new AxePose(t.Anchor, ax * s - Vector3.UnitY * co, ax * co + Vector3.UnitY * s,
            normal, angle);
    }

    public static AxePose AxeAt(PlacedTrap t, double c) => AxePoseAt(t, AxeAngle(t, c));
    /// <summary>
    /// The hub is Length out along the handle; the blade centre is a further HeadDepth beyond it.
    /// </summary>
    public static Vector3 AxeHub(PlacedTrap t, in AxePose pose) => pose.Pivot + pose.Radial * t.Length;
    public static Vector3 AxeBladeCentre(PlacedTrap t, in AxePose pose) =>
        pose.Pivot + pose.Radial * (t.Length + HeadDepth);

    /// Eight corners of the oriented blade. The component order is Radial, Tangent,
    /// Normal, regardless of global X/Z declaration.
    public static Vector3[] AxeCorners(PlacedTrap t, in AxePose pose) {
        var centre = AxeBladeCentre(t, pose);
        var r = pose.Radial * (BladeTall * 0.5f);
        var ax = pose.Tangent * (t.Width * 0.5f);
        var normal = pose.Normal * (BladeThick * 0.5f);
        var corners = new Vector3[8];
        int i = 0;
        // Nested sign loops fill the array in Radial, Tangent, Normal bit order: index 0 is all
        // minus, index 7 all plus.
        foreach (int sr in new[] { -1, 1 })
            foreach (int sa in new[] { -1, 1 })
                foreach (int sn in new[] { -1, 1 })
                    corners[i++] = centre + r * sr + ax * sa + normal * sn;
        return corners;
    }

    /// Whether the blade at cycle fraction c touches an entity box.
    public static bool AxeHits(PlacedTrap t, double c, Vector3 boxMin, Vector3 boxMax) =>
        AxeHits(t, AxeAt(t, c), boxMin, boxMax);

    /// Separating-axis test of the blade against an entity box in the swing plane.
    public static bool AxeHits(PlacedTrap t, in AxePose pose, Vector3 boxMin, Vector3 boxMax) {
        // Reject boxes off the line: the blade is paper-thin across the line.
        float along = t.AlongX ? t.Anchor.Z : t.Anchor.X;
        float lo = t.AlongX ? boxMin.Z : boxMin.X, hi = t.AlongX ? boxMax.Z : boxMax.X;
        // The negated comparisons also reject boxes whose coordinates are NaN.
        if (!(lo < along + 0.25f) || !(hi > along - 0.25f)) return false;
        // Oriented 2D test in the (plane-axis, height) of the swing, against the
        // blade's extents along and across the handle.
        float bMin = t.AlongX ? boxMin.X : boxMin.Z, bMax = t.AlongX ? boxMax.X : boxMax.Z;
        // From here the test works in 2D, with X as the swing-plane axis and Y as height.
        var boxC = new Vector2((bMin + bMax) * 0.5f, (boxMin.Y + boxMax.Y) * 0.5f);
        var boxH = new Vector2((bMax - bMin) * 0.5f, (boxMax.Y - boxMin.Y) * 0.5f);
        var bladeC3 = AxeBladeCentre(t, pose);
        var bladeC = new Vector2(t.AlongX ? bladeC3.X : bladeC3.Z, bladeC3.Y);
        // Matches the Radial and Tangent of AxePoseAt projected into the swing plane, with sign
        // conventions per AxeSign already in the angle.
        var e1 = new Vector2(MathF.Sin(pose.Angle), -MathF.Cos(pose.Angle)); // along handle (radial)
        var e2 = new Vector2(MathF.Cos(pose.Angle), MathF.Sin(pose.Angle));  // perpendicular
        float h1 = BladeTall * 0.5f, h2 = t.Width * 0.5f;
        var axis = bladeC - boxC;
        // The first two axes are the box's own; the last two are the blade's. A separation on any
        // one means no hit; touching exactly counts as separate.
        if (MathF.Abs(axis.X) >= boxH.X + h1 * MathF.Abs(e1.X) + h2 * MathF.Abs(e2.X)) return false;
        if (MathF.Abs(axis.Y) >= boxH.Y + h1 * MathF.Abs(e1.Y) + h2 * MathF.Abs(e2.Y)) return false;
        if (MathF.Abs(Vector2.Dot(axis, e1)) >= h1 + boxH.X * MathF.Abs(e1.X) + boxH.Y * MathF.Abs(e1.Y)) return false;
        if (MathF.Abs(Vector2.Dot(axis, e2)) >= h2 + boxH.X * MathF.Abs(e2.X) + boxH.Y * MathF.Abs(e2.Y)) return false;
        return true;
    }

    /// Unit direction the blade is swinging along the room line; zero near the turns.
    public static Vector3 AxeMotion(PlacedTrap t, double c) {
        double d = t.AxeSign * Math.Cos(2 * Math.PI * c);
        // Near the turn points the cosine is tiny, so no push direction is given rather than one
        // that flips from frame to frame.
        if (Math.Abs(d) < 0.02) return Vector3.Zero;
        var u = t.AlongX ? Vector3.UnitX : Vector3.UnitZ;
        return d > 0 ? u : -u;
    }

    /// Extension fraction 0..1 of the crusher by cycle fraction c: accelerate out to
    /// full length, hold, then ease back.
    public static float CrusherExtension(double c) {
        if (c < CrusherSlamAt) return 0f;
        // Quadratic ease-in: the head speeds up, reaching full length at CrusherHoldAt.
        if (c < CrusherHoldAt) { double k = (c - CrusherSlamAt) / (CrusherHoldAt - CrusherSlamAt); return (float)(k * k); }
        if (c < CrusherRetractAt) return 1f;
        double r = (c - CrusherRetractAt) / (1d - CrusherRetractAt);
        // Smoothstep retraction back to 0 at the end of the cycle. Example: c = 0.87 gives r = 0.5
        // and extension 0.5.
        return (float)(1d - r * r * (3 - 2 * r));
    }

    public static bool CrusherSlamming(double c) => c >= CrusherSlamAt && c < CrusherHoldAt;

    /// Warning rumble shake offset (units) before the slam.
    public static float CrusherShake(double c, double effectivePeriod) {
        if (c < CrusherRumbleAt || c >= CrusherSlamAt) return 0f;
        // Converts cycle time into seconds, so the shake runs 14 oscillations per second whatever
        // the period.
        double k = (c - CrusherRumbleAt) * effectivePeriod;
        return RumbleShake * (float)Math.Sin(k * 2 * Math.PI * 14);
    }

    /// The pusher head's world AABB at an extension (shake adds to the length).
    public static (Vector3 Min, Vector3 Max) CrusherHead(PlacedTrap t, float @extension, float shake = 0f) {
        var (sx, sz) = t.Slam;
        // Shake lengthens the reach, so the rumble jitters the head's face back and forth.
        float len = @extension * t.Length + shake, half = t.Width * 0.5f;
        if (sx == 0) {
            float face = t.Anchor.Z + sz * len;
            // The head is HeadDepth thick behind the face, on the side facing the anchor.
            float z0 = sz > 0 ? face - HeadDepth : face, z1 = sz > 0 ? face : face + HeadDepth;
            return (new Vector3(t.Anchor.X - half, t.Anchor.Y, z0), new Vector3(t.Anchor.X + half, t.Anchor.Y + t.Height, z1));
        }
        float fx = t.Anchor.X + sx * len;
        float x0 = sx > 0 ? fx - HeadDepth : fx, x1 = sx > 0 ? fx : fx + HeadDepth;
        return (new Vector3(x0, t.Anchor.Y, t.Anchor.Z - half), new Vector3(x1, t.Anchor.Y + t.Height, t.Anchor.Z + half));
    }

    public static Vector3 CrusherFace(PlacedTrap t, float @extension, float shake = 0f) {
        var (sx, sz) = t.Slam;
        float len = @extension * t.Length + shake;
        return t.Anchor + new Vector3(sx * len, 0, sz * len);
    }

    public static bool CrusherOverlaps(PlacedTrap t, float @extension, Vector3 boxMin, Vector3 boxMax) {
        var (mn, mx) = CrusherHead(t, @extension);
        return Overlaps(boxMin, boxMax, mn, mx);
    }

    /// Exact separating delta to move the entity's box out past the crusher's face.
    public static Vector3 CrusherShove(PlacedTrap t, float @extension, Vector3 boxMin, Vector3 boxMax) {
        if (!CrusherOverlaps(t, @extension, boxMin, boxMax)) return Vector3.Zero;
        var (sx, sz) = t.Slam;
        var face = CrusherFace(t, @extension);
        // Moves the body just past the face along the slam direction, with a 0.01 gap, so the next
        // overlap test comes up false.
        if (sx == 0) return new Vector3(0, 0, sz > 0 ? face.Z + 0.01f - boxMin.Z : face.Z - 0.01f - boxMax.Z);
        return new Vector3(sx > 0 ? face.X + 0.01f - boxMin.X : face.X - 0.01f - boxMax.X, 0, 0);
    }

    /// Strict AABB overlap.
    public static bool Overlaps(Vector3 aMin, Vector3 aMax, Vector3 bMin, Vector3 bMax) =>
        aMin.X < bMax.X && aMax.X > bMin.X && aMin.Y < bMax.Y && aMax.Y > bMin.Y &&
        aMin.Z < bMax.Z && aMax.Z > bMin.Z;

    /// Standee feet-anchored AABB: centred footprint, height upward.
    public static (Vector3 Min, Vector3 Max) BodyBox(Vector3 feet, float width, float height) {
        float h = width * 0.5f;
        return (new Vector3(feet.X - h, feet.Y, feet.Z - h),
                new Vector3(feet.X + h, feet.Y + height, feet.Z + h));
    }
}
