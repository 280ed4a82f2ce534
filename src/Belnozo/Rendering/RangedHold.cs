using System.Numerics;
using Belnozo.Items;
using Belnozo.World;
using static Belnozo.Rendering.CharacterRig;

namespace Belnozo.Rendering;

/// <summary>
/// How held things are sized, and how the ranged weapons and the aimed spear sit in the hands.
/// Item models are built a metre tall on a 32-unit grid; a weapon is drawn at the length its
/// reach calls for. Placements are in the body's frame before it is put in the world: X
/// forward, Y up, Z to the right; an item's own +Y runs from its grip or butt to its tip or
/// muzzle, and its drawn face is its +Z.
/// </summary>
public static class RangedHold
{
    /// <summary>The world height every item model is built to.</summary>
    public static readonly float ModelHeightVoxels = WorldScale.ToVoxels(1f);

    /// <summary>The shortest a weapon is ever drawn, as a share of the model's metre.</summary>
    const float ShortestDrawn = 0.6f;

    /// <summary>The aimed spear, for the rigged hold: how far its tip runs above its pivot in units, the units' size, the body's facing, and the turn that undoes a bent waist.</summary>
    public readonly record struct SpearHold(float TipUnits, float Unit, float Facing, Matrix4x4 Unbend);

    /// <summary>One end of a spear's aim-in: its placement, where its fist is, and where the hand was.</summary>
    public readonly record struct HeldSpear(Matrix4x4 Held, Vector3 Fist, Vector3 Hand);

    /// <summary>
    /// How many times a metre-tall model an item is drawn: a weapon at 0.45 of its reach, never
    /// shorter than <see cref="ShortestDrawn"/>, and a quarter again, a forged gun half as long
    /// again; anything else at its model's own size.
    /// </summary>
    public static float ItemScaleFor(ItemDefinition item)
    {
        if (item.Category != ItemCategory.Weapon)
        {
            return 1f;
        }
        float length = MathF.Max(ShortestDrawn, item.Stat(StatKind.Reach) * 0.45f) * 1.25f;
        return item.Archetype == Archetype.Musket && item.Forge != null ? length * 1.5f : length;
    }

    /// <summary>World voxels per model unit of the weapon's model, before the item scale.</summary>
    public static float ModelUnitScaleOf(ItemDefinition weapon) =>
        ModelHeightVoxels / (weapon.Forge != null ? ForgeModelBuilder.ModelUnits : ModelLibrary.WeaponUnits);

    /// <summary>The model row a shot leaves from: a gun's muzzle, a spear's point, a bow's grip.</summary>
    public static float ReleaseUnits(ItemDefinition weapon) => weapon.Archetype switch
    {
        Archetype.Musket => Guns.MuzzleUnits(weapon),
        // A spear leaves from its point: the top edge of the highest row it is painted to.
        Archetype.Spear when weapon.Forge is { Kind: ForgeWeaponKind.Spear } spear && spear.Cells.Count > 0 =>
            spear.Cells.Max(c => c.Y) + 1f,
        Archetype.Spear => ModelLibrary.WeaponUnits,
        // A forged bow looses from the middle of its string, which the trim shortens at both ends alike.
        _ when weapon.Forge is { Kind: ForgeWeaponKind.Bow } bow =>
            (ForgeDesign.BowStringBottomRow + ForgeDesign.BowStringTopRow(bow.Height) + 1) * 0.5f,
        _ => ModelLibrary.WeaponUnits * 0.5f,
    };

    /// <summary>The row a held model lets its shot go from, by how it is held: a gun at its muzzle, anything else at its middle.</summary>
    public static float LeavesAtUnits(HeldStyle style, float worldHeight, float scale)
    {
        float units = worldHeight / scale;
        return style is HeldStyle.MusketAim or HeldStyle.MusketRest or HeldStyle.MusketReload
            or HeldStyle.PistolAim or HeldStyle.PistolRest or HeldStyle.PistolReload
            ? units * 0.94f
            : units * 0.5f;
    }

    /// <summary>The row a thrown spear turns about in flight: its middle.</summary>
    public static float FlightCentreUnits(float unitsTall) => unitsTall * 0.5f;

    /// <summary>A point <paramref name="offset"/> from <paramref name="anchor"/>, tilted up by <paramref name="pitch"/> about the body's side axis.</summary>
    public static Vector3 AimTilted(Vector3 anchor, Vector3 offset, float pitch) =>
        anchor + Vector3.Transform(offset, Matrix4x4.CreateRotationZ(pitch));

    /// <summary>
    /// The spear part way through its aim-in: turned between its two placements, its place moved
    /// between them and carried along with the hand as it is now.
    /// </summary>
    public static Matrix4x4 BlendSpearAim(in HeldSpear from, in HeldSpear to, float aimIn, Vector3 hand, float facing)
    {
        float t = Math.Clamp(aimIn, 0f, 1f);
        Matrix4x4.Decompose(from.Held, out Vector3 scaleA, out Quaternion turnA, out Vector3 atA);
        Matrix4x4.Decompose(to.Held, out Vector3 scaleB, out Quaternion turnB, out Vector3 atB);
        Vector3 handThen = Vector3.Lerp(from.Hand, to.Hand, t);
        return Matrix4x4.CreateScale(Vector3.Lerp(scaleA, scaleB, t))
            * Matrix4x4.CreateFromQuaternion(Quaternion.Slerp(turnA, turnB, t))
            * Matrix4x4.CreateTranslation(Vector3.Lerp(atA, atB, t) + (hand - handThen));
    }

    /// <summary>
    /// The rigged hold of a ranged weapon or the aimed spear, or null for a style that is held as
    /// a melee weapon. A bow stands upright, in the aiming hand when drawn; a gun aims level along
    /// the body's forward, butt to the shoulder past the chest, kicking back with its recoil, and
    /// rests muzzle down; a reload stands the gun up between the hands.
    /// </summary>
    public static Matrix4x4? Transform(HeldStyle style, Matrix4x4 centreAndScale, float worldHeight, float itemScale,
        Vector3 hand, Vector3 heldHand, float aimPitch, float recoil, float chestBulge, Func<Vector3, Matrix4x4> root,
        float reloadProgress, Vector3 offHand = default, SpearHold? spear = null)
    {
        Vector3 forward = Vector3.UnitX, up = Vector3.UnitY, right = Vector3.UnitZ;
        switch (style)
        {
            case HeldStyle.BowAim:
            case HeldStyle.ArrowNocked:
            case HeldStyle.Bow:
                return centreAndScale * Laid(up, right) * Matrix4x4.CreateRotationZ(aimPitch * 0.5f) * root(heldHand);
            case HeldStyle.BowRest:
                return centreAndScale * Laid(Vector3.Normalize(up - forward * 0.3f), right) * root(hand);
            case HeldStyle.MusketAim:
            case HeldStyle.PistolAim:
            case HeldStyle.Ranged:
            {
                float kick = WorldScale.ToVoxels(0.08f) * Math.Clamp(recoil, 0f, 1f);
                Vector3 butt = (style == HeldStyle.PistolAim ? heldHand : heldHand + forward * chestBulge) - forward * kick;
                return centreAndScale * Laid(forward, right) * Matrix4x4.CreateRotationZ(aimPitch + 0.25f * recoil) * root(butt);
            }
            case HeldStyle.MusketRest:
            case HeldStyle.PistolRest:
                return centreAndScale * Laid(Vector3.Normalize(forward - up * 1.5f), right) * root(hand);
            case HeldStyle.MusketReload:
            case HeldStyle.PistolReload:
            case HeldStyle.ReloadingRanged:
            {
                // The gun rises to upright over the first part of the reload and settles back at the end.
                float p = Math.Clamp(reloadProgress, 0f, 1f);
                float raised = p < 0.3f ? p / 0.3f : p > 0.75f ? (1f - p) / 0.25f : 1f;
                Vector3 axis = Vector3.Normalize(Vector3.Lerp(forward - up * 1.5f, up + forward * 0.3f, raised));
                Vector3 between = offHand == default ? hand : Vector3.Lerp(hand, offHand, 0.5f * raised);
                return centreAndScale * Laid(axis, right) * root(between);
            }
            case HeldStyle.SpearAim when spear is { } held:
            {
                // The spear lies level over the shoulder along the aim, its tip forward, whatever
                // the waist is doing.
                Vector3 lift = up * (held.TipUnits * held.Unit * 0.05f);
                return centreAndScale * Laid(forward, right) * Matrix4x4.CreateRotationZ(aimPitch) * held.Unbend * root(hand + lift);
            }
            default:
                return null;
        }
    }

    /// <summary>The turn that lays an item's +Y along <paramref name="axis"/> with its face towards <paramref name="face"/>.</summary>
    static Matrix4x4 Laid(Vector3 axis, Vector3 face)
    {
        Vector3 side = Vector3.Normalize(Vector3.Cross(axis, face));
        Vector3 faced = Vector3.Cross(side, axis);
        return new Matrix4x4(
            side.X, side.Y, side.Z, 0f,
            axis.X, axis.Y, axis.Z, 0f,
            faced.X, faced.Y, faced.Z, 0f,
            0f, 0f, 0f, 1f);
    }
}
