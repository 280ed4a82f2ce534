namespace Belnozo.Items;

/// <summary>
/// Which hand of a designed creature holds a weapon: a hand marked on an arm the joints part off, the
/// one farthest out from the canvas's centre. A person always has its right hand; a creature with no
/// hand on an arm holds nothing.
/// </summary>
public static class MobArms
{
    /// <summary>A person's right hand and its shoulder, on the plain canvas.</summary>
    private static readonly MobGrip PersonGrip = new(0, 38, 6, 16, 37, 12);

    public static MobGrip? WeaponGrip(MobBlueprint print) => GripFrom(print, MobParts.Split(print));

    /// <summary>The hand that holds the off-hand piece: the next one out, on another arm.</summary>
    public static MobGrip? OffHandGrip(MobBlueprint print)
    {
        var parts = MobParts.Split(print);
        return GripFrom(print, parts) is { } main ? GripFrom(print, parts, main.ArmOrder) : null;
    }

    /// <summary>
    /// The outermost hand on an arm among <paramref name="parts"/>, leaving out the arm of order
    /// <paramref name="besides"/>; null when there is none.
    /// </summary>
    public static MobGrip? GripFrom(MobBlueprint print, List<MobPart> parts, int? besides = null)
    {
        int centre = 64 * print.Detail / 2;
        MobGrip? best = null;
        int farthest = -1;
        foreach (MobPart arm in parts)
        {
            if (arm.Kind != MobPartKind.Arm || arm.Order == besides) continue;
            foreach (MobMarkData hand in print.Hands)
            {
                if (hand == null || !arm.Cells.Any(c => c.X == hand.X && c.Y == hand.Y && c.S == hand.S)) continue;
                int out_ = Math.Abs(hand.X - centre);
                if (out_ <= farthest) continue;
                farthest = out_;
                best = new MobGrip(arm.Order, hand.X, hand.Y, hand.S, arm.PivotX, arm.PivotY);
            }
        }
        if (best is null && print.IsNpc && besides is null && print.Joints.Count == 0) return PersonGrip;
        return best;
    }

    /// <summary>Whether it can carry a weapon at all: a person, or a hand on an arm.</summary>
    public static bool CanHoldWeapon(MobBlueprint print) => print.IsNpc || WeaponGrip(print) is not null;

    /// <summary>Why it cannot carry a weapon, for the bench; empty when it can.</summary>
    public static string RefusalReason(MobBlueprint print)
    {
        if (CanHoldWeapon(print)) return "";
        if (print.Hands.Count == 0) return "MARK A HAND TO HOLD A WEAPON";
        if (!print.Joints.Any(j => j.Kind == MobJointKind.Arm)) return "MARK AN ARM JOINT - A HAND MUST SWING ON AN ARM";
        return "NO HAND IS ON AN ARM - MARK ONE ON THE PART THAT SWINGS";
    }
}
