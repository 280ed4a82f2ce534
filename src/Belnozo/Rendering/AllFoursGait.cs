namespace Belnozo.Rendering;

using System.Numerics;
using Belnozo.Items;

/// All fours, from the view the game is played from.
///
/// This is the state of a creature that walks on every limb, gathered in one place:
/// the hip the body tips about, the ground it stands on, how far it tips, how far the
/// arms' tips settle off the ground at that tilt, and the arms themselves.
///
/// The reading is a pivot about the hips. An arm that floats takes the whole of what
/// the tilt leaves it off the ground; an arm that does not float is kept no higher
/// than the gap the arms settle at together.
public sealed class AllFoursGait
{
    /// How far the body tips at most, in radians: about seventy degrees.
    public const float MaxLean = 1.22f;

    /// How far the body tips at most, in radians, when every arm floats.
    public const float MaxFistLean = 1.05f;

    /// The height an arm that does not float is kept above, as a share of its own
    /// reach, when the tilt is found. Also where the walk intensity starts to put the
    /// tilt on.
    public const float ShortShare = 0.1f;

    /// The least the body tips, in radians.
    public const float MinLean = 0.62f;

    /// How far a fist rises ahead of the one it answers, in fractions of its reach.
    public const float ReachSwing = 0.5f;

    /// How far each fist sways on its own, in radians, while the body holds a fist on the
    /// ground.
    public const float IdleSway = 0.05f;

    /// How high a fist clears the ground at the top of its own swing, in fractions of its
    /// reach.
    public const float FistLift = 0.22f;

    private AllFoursGait(
        Vector3 hip, float ground, float lean, float gap, IReadOnlyList<Arm> arms)
    {
        Hip = hip;
        Ground = ground;
        Lean = lean;
        Gap = gap;
        Arms = arms;
    }

    /// The hip the gait turns about.
    public Vector3 Hip { get; }

    /// The height of the ground the gait stands on, in the part's own units: the lowest
    /// that any of the creature's cells reaches.
    public float Ground { get; }

    /// How far the body tips, in radians, measured from standing up.
    public float Lean { get; }

    /// How far the arms' tips settle off the ground on average, in the part's own units,
    /// with the tilt applied; never below nothing.
    public float Gap { get; }

    /// The creature's arms, in the order of its parts.
    public IReadOnlyList<Arm> Arms { get; }

    /// The gait of a creature built from parts, or none where it has no legs or no arm
    /// with cells.
    public static AllFoursGait? For(IReadOnlyList<MobPart> parts)
    {
        List<MobPart> legs = parts.Where(p => p.Kind == MobPartKind.Leg).ToList();
        var arms = new List<Arm>();
        // The loop starts at 1, so the part at index 0 is never taken as an arm even when it is
        // one.
        for (int i = 1; i < parts.Count; i++)
        {
            // Arms without cells are left out, since LowestOf needs at least one cell to find a
            // tip.
            if (parts[i].Kind != MobPartKind.Arm || parts[i].Cells.Count == 0) continue;
            Vector3 joint = CreatureHold.CellCentre(
                parts[i].PivotX, parts[i].PivotY, parts[i].PivotS);
            arms.Add(new Arm(parts[i].Order, joint, LowestOf(parts[i]),
                Belnozo.Items.MobParts.Floats(parts, i)));
        }
        // Only legs and arms with cells count here, so a creature with arms but no legs, or legs
        // but only empty arms, has no gait.
        if (legs.Count == 0 || arms.Count == 0) return null;

        Vector3 hip = CreatureHold.HipOf(
            legs.Select(l => CreatureHold.CellCentre(l.PivotX, l.PivotY, l.PivotS)))!.Value;
        // Ground is the bottom face of the lowest cell of any part: a cell centred at Y = 3 puts
        // the ground at 2.5.
        float ground = parts.SelectMany(p => p.Cells)
            .Min(c => CreatureHold.CellCentre(c.X, c.Y, c.S).Y) - 0.5f;
        // When every arm floats the tilt is capped lower, at MaxFistLean, because no arm has to
        // reach the ground.
        float lean = SolveLean(hip, ground, arms,
            arms.All(a => a.Floats) ? MaxFistLean : MaxLean, out float gap);
        return new AllFoursGait(hip, ground, lean, gap, arms);
    }

    /// The lowest point a part's own cells reach, in its own coordinates.
    static Vector3 LowestOf(MobPart part)
    {
        // With several cells at the same lowest Y, the first of them in order is the one used.
        MobCellData cell = part.Cells.OrderBy(c => c.Y).First();
        Vector3 centre = CreatureHold.CellCentre(cell.X, cell.Y, cell.S);
        // Half a cell below the centre is the underside of the cell, which is where the arm meets
        // the ground.
        return new Vector3(centre.X, centre.Y - 0.5f, centre.Z);
    }

    /// An arm, in the part's own coordinates.
    ///
    /// Joint is the pivot the creature swings the arm from and Tip its lowest point.
    /// Order and Floats say which arm it is and whether that tip is off the ground in
    /// the first place.
    public readonly record struct Arm(int Order, Vector3 Joint, Vector3 Tip, bool Floats);

    /// The height of an arm's tip over the ground, with the arm swung about its joint
    /// and the body tilted about the hip.
    public static float EndHeight(
        Vector3 hip, float ground, in Arm arm, float swing, float lean)
    {
        // The swing turns the arm about its joint in the X-Y plane; Z passes through unchanged.
        Vector3 step = arm.Tip - arm.Joint;
        float sc = MathF.Cos(swing);
        float ss = MathF.Sin(swing);
        Vector3 end = arm.Joint + new Vector3(
            step.X * sc - step.Y * ss, step.X * ss + step.Y * sc, step.Z);
        // The tilt is negated, so a positive lean tips the body forward and lowers tips that lie
        // ahead of the hip.
        float c = MathF.Cos(-lean);
        float s = MathF.Sin(-lean);
        Vector3 rel = end - hip;
        // Only the height of the tipped point is needed, so the new X is never computed.
        return hip.Y + rel.X * s + rel.Y * c - ground;
    }

    /// The tilt to give and the height the arms' tips settle off the ground, found
    /// together.
    ///
    /// Tilted from MinLean in small steps while the arms' tips stand higher on average
    /// than the height they are kept above, up to most, then settled at where the tilt
    /// stands.
    static float SolveLean(Vector3 hip, float ground, List<Arm> arms, float most, out float gap)
    {
        float lean = MinLean;
        // Arms that do not float are held above a tenth of their average reach; floating arms are
        // only kept at or above the ground.
        float limit = arms.All(a => a.Floats) ? 0f : ShortShare
            * arms.Average(a => a.Joint.Y - a.Tip.Y);
        // The search runs in steps of 0.005 radians, so reaching MaxLean from MinLean takes at
        // most about 120 passes.
        while (lean < most)
        {
            // The swing passed in equals the lean, so each arm turns forward by the same amount
            // the body tips.
            float h = arms.Average(a => EndHeight(
                hip, ground, a, lean, lean));
            if (h <= limit) break;
            lean += 0.005f;
        }
        // The loop can step past most by up to 0.005, and the clamp pulls that back.
        lean = Math.Clamp(lean, MinLean, most);
        // The gap is measured at the tilt finally settled on and held at zero or more.
        gap = MathF.Max(0f, arms.Average(a => EndHeight(
            hip, ground, a, lean, lean)));
        return lean;
    }

    /// How much of the tilt the gait puts on at a frame.
    ///
    /// Zero unless the creature gaits, and while the arm is swung or aimed; otherwise
    /// eased in with the walk intensity and taken back by the weight of a replaced part.
    public static float ShareOf(
        bool gaits, float walkIntensity, bool swinging, bool aiming, float replaceWeight)
    {
        if (!gaits || swinging || aiming) return 0f;
        // The tilt starts at a walk intensity of 0.1 and is fully on by 0.5: an intensity of 0.3
        // gives raised = 0.5 and, after the smoothstep, 0.5.
        float raised = Math.Clamp((walkIntensity - ShortShare) / 0.4f, 0f, 1f);
        return raised * raised * (3f - 2f * raised)
            * (1f - Math.Clamp(replaceWeight, 0f, 1f));
    }

    /// The turn the body holds at a share of the tilt, in radians.
    public float PitchAt(float share)
    {
        return -Lean * share;
    }

    /// The transform that tilts the body over by the lean at a share, about the hip
    /// measured from the body's pivot. Identity at a share of nothing.
    ///
    /// scale is the scale model space is in.
    public Matrix4x4 BowAt(float share, in CreatureHold.Metrics body, float scale)
    {
        // The rotation happens about the hip measured from the body's pivot and scaled into model
        // space, so it is moved to the origin, turned, then moved back.
        Vector3 around = (Hip - body.Pivot) * scale;
        return Matrix4x4.CreateTranslation(-around)
            * Matrix4x4.CreateRotationZ(PitchAt(share))
            * Matrix4x4.CreateTranslation(around);
    }

    /// The arm with a given order, or none.
    public Arm? ArmOf(int order)
    {
        // Where two arms share an order, the first of them is returned.
        return Arms.Where(a => a.Order == order).Select(a => (Arm?)a).FirstOrDefault();
    }

    /// The forward angle an arm hangs at on a frame: the walk's swing, taken toward the
    /// lean by the share; an arm that does not float keeps a sway of its own on top of
    /// the lean.
    public float ArmSwingAt(in Arm arm, float walkPhase, float stride, float share)
    {
        float walk = CreatureHold.WalkSwing(
            MobPartKind.Arm, arm.Order, walkPhase, stride);
        // A floating arm moves from its walk swing toward the lean with nothing added.
        if (arm.Floats) return float.Lerp(walk, Lean, share);
        float sway = CreatureHold.WalkSwing(
            MobPartKind.Arm, arm.Order, walkPhase, stride, 0.5f, IdleSway);
        return float.Lerp(walk, Lean + sway, share);
    }

    /// How far a floating arm's tip steps along and lifts off the ground on a frame, in
    /// the part's own units, at a share of the tilt. Nothing for an arm that does not
    /// float. Arms of odd order lift half a stride after those of even order.
    public Vector2 StrideOf(in Arm arm, float walkPhase, float stride, float share)
    {
        if (!arm.Floats) return Vector2.Zero;
        // Reach is held at 1 or more, so an arm whose tip sits at or above its joint still lifts
        // and sways.
        float reach = MathF.Max(1f, arm.Joint.Y - arm.Tip.Y);
        float sway = CreatureHold.WalkSwing(
            MobPartKind.Arm, arm.Order, walkPhase, stride, 0.5f, IdleSway);
        // Arms of odd order are shifted half a cycle, and every arm gains another half cycle, so
        // even arms lift when cos(walkPhase + π) is positive.
        float phase = walkPhase + (arm.Order % 2 == 0 ? 0f : MathF.PI) + MathF.PI;
        // Only the positive half of the cosine lifts the fist, and strides under 1 shrink it:
        // reach 4 at its peak with stride 1 lifts 0.88.
        float lift = FistLift * reach * MathF.Max(0f, MathF.Cos(phase)) * MathF.Min(1f, stride);
        return new Vector2(sway * reach, lift) * share;
    }

    /// How far an arm's tip settles off the ground at a share of the tilt. An arm that
    /// floats takes the whole of its height; one that does not is kept no higher than
    /// the gap.
    public float DropOf(in Arm arm, float share)
    {
        float shoulder = EndHeight(
            Hip, Ground, arm, Lean, Lean);
        // Either way a tip that would sit below the ground counts as zero.
        return (arm.Floats
            ? MathF.Max(0f, shoulder)
            : MathF.Min(Gap, MathF.Max(0f, shoulder))) * share;
    }

    /// A readable account of the gait's numbers, for whoever wants to know what a
    /// creature will do before watching it.
    public string Describe()
    {
        string arms = string.Join("; ", Arms.Select(a
            => $"arm{a.Order} joint {a.Joint.X:0.#},{a.Joint.Y:0.#} end {a.Tip.X:0.#},{a.Tip.Y:0.#} "
            + (a.Floats ? "floats" : "attached")));
        return $"hip {Hip.X:0.#},{Hip.Y:0.#} ground {Ground:0.#} "
            + $"lean {Lean:0.00} gap {Gap:0.0}; {arms}";
    }
}
