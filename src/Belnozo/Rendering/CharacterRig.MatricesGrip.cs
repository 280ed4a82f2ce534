using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Rendering;

public sealed partial class CharacterRig : IDisposable
{
    /// Every matrix one figure is drawn with. Built once, so a silhouette pass drawn from them is exactly the solid.
    internal RigMatrices Matrices(CharacterState player, Pose pose, Belnozo.Items.Equipment equipment, bool holdingItem, WeaponInHand? inHand = null, WeaponInHand? offInHand = null)
    {
        Vector3 position = player.Position;
        float grow = GrowOf(player);
        Matrix4x4 growing = grow == 1f ? Matrix4x4.Identity : Matrix4x4.CreateScale(grow);

        // The figure bobs with its gait, scaled with its growth.
        position.Y += pose.Bob * grow;

        Vector3 legLeft = GapLegLeft + new Vector3(0f, pose.LiftLeft, 0f);
        Vector3 legRight = GapLegRight + new Vector3(0f, pose.LiftRight, 0f);

        BodyFrame frame = FrameOf(player, pose);
        // Growth is applied after each limb's own placement, so every part of the figure scales
        // about the same origin.
        Matrix4x4 body = Limb(_pivot, pose.BodyPitch, frame, true, Vector3.Zero, pose.TorsoYaw) * growing;
        Matrix4x4 legLeftMatrix = Limb(ModelLibrary.HipLeft, pose.LegLeft, frame, false, legLeft, 0f, pose.LegSideLeft) * growing;
        Matrix4x4 legRightMatrix = Limb(ModelLibrary.HipRight, pose.LegRight, frame, false, legRight, 0f, pose.LegSideRight) * growing;

        // The off hand keeps its rest unless a hold below moves it.
        Vector3 gapLeft = GapArmLeft;
        float swingLeft = pose.ArmLeft;
        float yawLeft = pose.ArmYawLeft;

        if (player.Held == Belnozo.Items.Archetype.Musket && !player.IsPistol && player.ThrowProgress <= 0f)
        {
            Vector3 held = PointOnLimb(ModelLibrary.HandRight, ModelLibrary.ShoulderRight, pose.ArmRight, pose.ArmYaw) + GapArmRight;
            Vector3 offHand = PointOnLimb(ModelLibrary.HandLeft, ModelLibrary.ShoulderLeft,
                pose.ArmLeft, pose.ArmYawLeft) + GapArmLeft;

            if (player.ReloadProgress > 0f)
            {
                // Reloading: the gun is swung up in front of the body and the off hand
                // travels to the muzzle and back, its travel taken from the gun's length.
                float progress = player.ReloadProgress;
                // The phase ramps from 0 to 1 over the first 30% of the reload, holds at 1 until
                // 75%, then falls back to 0 by the end. For example, progress 0.15 gives 0.5,
                // progress 0.5 gives 1, and progress 0.9 gives 0.4.
                float phase = progress < 0.3f ? progress / 0.3f
                    : progress > 0.75f ? (1f - progress) / 0.25f : 1f;

                ItemDefinition? gun = Belnozo.Items.DualPairs.Drawn(equipment.MainHand);
                float authored = gun?.Stat(Belnozo.Items.StatKind.Reach) ?? 2.2f;
                // The drawn length is at least SidestepTrail, or 0.45 of the authored reach,
                // whichever is larger, then scaled by 1.25. A forged gun is a further 1.5 times
                // longer. With no gun, the reach falls back to 2.2, so 0.99 before the floor
                // applies.
                float length = MathF.Max(SidestepTrail, authored * 0.45f) * 1.25f
                    * (gun?.Forge == null ? 1f : 1.5f);
                float z = WorldScale.ToVoxels(1f) * length * (0.3f + 0.35f * phase);
                float lift = WorldScale.ToVoxels(0.28f) * phase;

                float guard = gun == null ? 30f : Guns.MuzzleUnits(gun);
                // The gun is recentred on its pivot, scaled by its length per 32 units, and
                // dropped by z. It is then tilted back toward the guard pose as the phase falls.
                // At phase 1 both rotations are zero, so the gun stands upright in front of the
                // body.
                Matrix4x4 gun_x2 = Matrix4x4.CreateTranslation(-VoxelModel.Pivot)
                    * Matrix4x4.CreateScale(WorldScale.ToVoxels(1f) / 32f * length)
                    * Matrix4x4.CreateTranslation(0f, -z, 0f)
                    * Matrix4x4.CreateRotationX(GuardArmYaw * (1f - phase))
                    * Matrix4x4.CreateRotationZ(0.12f * (1f - phase));
                // The butt point is taken at the muzzle height on the pivot's X and Z, carried
                // through the gun matrix, then placed at the right hand.
                Vector3 butt = Vector3.Transform(new Vector3(VoxelModel.Pivot.X, guard, VoxelModel.Pivot.Z), gun_x2) + held
                    // Off to the gun's right side, not straight under it.
                    + new Vector3(lift, 0f, 0f);

                // The hand rises and falls over the muzzle while the rammer works.
                const float MidSpan = 0.32f;
                // Between 30% and 75% the hand bobs through two full sine cycles, so two rises
                // over the muzzle, ranging from 0.04 to 0.20. At progress 0.4125 the sine argument
                // is π/2, so the rise peaks at 0.20. Outside that window the hand holds at
                // MidSpan.
                float rise = progress > 0.3f && progress < 0.75f
                    ? 0.04f + MathF.Abs(MathF.Sin((progress - 0.3f) / 0.45f * MathF.PI * 2f)) * 0.16f
                    : MidSpan;
                // The pull toward the guide point fades in over the first 22% and out over the
                // last 20%, so the off hand leaves and returns to its rest smoothly. For example,
                // progress 0.11 gives an ease of 0.5, and it is 1 from 0.22 through 0.8.
                float ease = Math.Clamp(progress / 0.22f, 0f, 1f) * Math.Clamp((1f - progress) / 0.2f, 0f, 1f);
                Vector3 guide = butt + new Vector3(0f, WorldScale.ToVoxels(rise), 0f);
                // Only the left arm's offset is moved toward the guide; its swing and yaw keep the
                // rest pose. An ease of 0 leaves the arm exactly at GapArmLeft.
                gapLeft = GapArmLeft + (guide - offHand) * ease;
            }
            else if (player.IsAiming)
            {
                // Two-handed: the off hand meets the barrel ahead of the right hand,
                // following the aim pitch.
                Vector3 pointing = AimTilted(held,
                    new Vector3(WorldScale.ToVoxels(0.7f), -WorldScale.ToVoxels(TwoHandReadyBend), 0f), player.AimPitch);
                // The angles aim the arm at the barrel point. Any distance the arm cannot reach is
                // then made up by shifting the arm's offset, so the hand lands exactly on the
                // point.
                var (swing, yaw) = ArmAngles(pointing - ShoulderPoint(ModelLibrary.ShoulderLeft, GapArmLeft));
                swingLeft = swing;
                yawLeft = yaw;
                Vector3 actual = PointOnLimb(ModelLibrary.HandLeft, ModelLibrary.ShoulderLeft, swingLeft, yawLeft) + GapArmLeft;
                gapLeft = GapArmLeft + (pointing - actual);
            }
        }

        // The right arm's reach offsets are added before the bow check, which may replace them
        // with recoil only.
        Vector3 gapRight = GapArmRight + EatReach(player, pose) + SpearReach(player, pose);

        if (player.Held == Belnozo.Items.Archetype.Bow && player.IsAiming && player.ThrowProgress <= 0f)
        {
            ItemDefinition? bow = Belnozo.Items.DualPairs.Drawn(equipment.MainHand);
            float authored = bow?.Stat(Belnozo.Items.StatKind.Reach) ?? 2.2f;
            // This must be the same length rule as the musket reload, so the bow's grip sits five
            // scaled units ahead of the drawing hand for any bow size.
            float length = MathF.Max(SidestepTrail, authored * 0.45f) * 1.25f
                * (bow?.Forge == null ? 1f : 1.5f);
            float units = WorldScale.ToVoxels(1f) / 32f * length;

            // Both hands: the off hand holds the grip out ahead of the drawing hand,
            // along the line of aim.
            Vector3 anchor = AimTilted(PointOnLimb(ModelLibrary.HandRight, ModelLibrary.ShoulderRight, BowAimArmRight, BowAimYawRight) + GapArmRight,
                new Vector3(5f * units, 0f, 0f), player.AimPitch);

            System.Numerics.Vector3 bowAnchor = anchor;
            (swingLeft, yawLeft) = ArmAngles(bowAnchor - ShoulderPoint(ModelLibrary.ShoulderLeft, GapArmLeft));
            Vector3 actual = PointOnLimb(ModelLibrary.HandLeft, ModelLibrary.ShoulderLeft, swingLeft, yawLeft) + GapArmLeft;
            gapLeft = GapArmLeft + (anchor - actual);
            // Recoil pushes the drawing hand back along the aim line, scaled by FireRecoil. This
            // replaces, rather than adds to, any eat or spear reach computed above.
            gapRight = GapArmRight + AimTilted(Vector3.Zero, new Vector3(-WorldScale.ToVoxels(0.45f) * player.FireRecoil, 0f, 0f), player.AimPitch);
        }

        // A support hold overrides every off-hand pose set above, including the musket and bow
        // holds. The blend in the else branch only applies when there is no support hold.
        SupportHand? supportOff = SupportHandOf(player, pose, equipment, holdingItem, inHand);
        if (supportOff is SupportHand support)
        {
            swingLeft = support.Swing;
            yawLeft = support.Yaw;
            gapLeft = support.Gap;
        }
        else if (AimInSupport(player, equipment, holdingItem, inHand) is SupportHand aimed)
        {
            // Blends the support hold into the aimed hold as the right hand's aim
            // comes in, rather than snapping onto it.
            float toward = AimInOf(player);
            // At toward 0 the arm sits fully in the aimed support hold. At 1 it keeps the pose
            // worked out above.
            swingLeft = float.Lerp(aimed.Swing, swingLeft, toward);
            yawLeft = float.Lerp(aimed.Yaw, yawLeft, toward);
            gapLeft = Vector3.Lerp(aimed.Gap, gapLeft, toward);
        }

        Matrix4x4 armLeft = Limb(ModelLibrary.ShoulderLeft, swingLeft, frame, true, gapLeft, yawLeft, 0f) * growing;
        Matrix4x4 armRight = Limb(ModelLibrary.ShoulderRight, pose.ArmRight, frame, true, gapRight, pose.ArmYaw, 0f) * growing;

        Matrix4x4? heldMatrix = null;
        if (inHand is WeaponInHand weapon)
        {
            if (player.Stowed)
            {
                heldMatrix = SheathedItemTransform(weapon.Frame, player, pose, weapon.ItemScale, player.Sheath, weapon.TopRaised, weapon.ArmourBehind, weapon.Turned);
            }
            else
            {
                heldMatrix = HeldItemTransform(weapon.Frame, player, pose, holdingItem, weapon.ItemScale, weapon.Style);

                // Drawing or sheathing: the weapon glides between the hand and its sheath.
                if (weapon.Glide is float gliding)
                    heldMatrix = SheathHold.Route(heldMatrix.Value,
                        SheathedItemTransform(weapon.Frame, player, pose, weapon.ItemScale, player.Sheath,
                            weapon.TopRaised, weapon.ArmourBehind, weapon.Turned),
                        ButtPointOf(weapon.Frame), gliding, player.Sheath, TrunkTransform(player, pose, HipHeight), weapon.Frame, player.Held is Archetype route && Archetypes.IsRanged(route));
            }
        }

        // The off hand's own weapon, in its bare hand.
        Matrix4x4? heldOff = null;
        // The off-hand weapon is only drawn while PairState holds. Otherwise heldOff stays null,
        // even when an off-hand weapon is passed in.
        if (offInHand is WeaponInHand off && PairState(player))
        {
            if (player.Stowed)
            {
                heldOff = OffSheathedItemTransform(off.Frame, player, pose, off.ItemScale,
                    player.Sheath, off.TopRaised, off.ArmourBehind, off.Turned);
            }
            else
            {
                heldOff = OffHandItemTransform(off.Frame, player, pose, off.ItemScale, off.Style);
                if (off.Glide is float gliding)
                    heldOff = SheathHold.Route(heldOff.Value,
                        OffSheathedItemTransform(off.Frame, player, pose, off.ItemScale, player.Sheath, off.TopRaised, off.ArmourBehind, off.Turned),
                        ButtPointOf(off.Frame), gliding, player.Sheath,
                        TrunkTransform(player, pose, HipHeight), off.Frame, false);
            }
        }

        // Both the bobbed position and the unbobbed player position are kept in the result.
        return new RigMatrices(pose, position, body, legLeftMatrix, legRightMatrix, armLeft, armRight, heldMatrix, player.Position, heldOff);
    }

    public void Draw(ShaderProgram shader, CharacterState player, Belnozo.Items.Equipment equipment, bool holdingItem)
    {
        _armour?.Refresh(equipment);
        RigMatrices matrices = Matrices(player, equipment, holdingItem);
        Vector3 position = matrices.Position;
        Matrix4x4 body = matrices.Body;
        Matrix4x4 legLeftMatrix = matrices.LegLeft;
        Matrix4x4 legRightMatrix = matrices.LegRight;

        // The red-eyed body is built lazily and then cached. Without a GL context it falls back to
        // the normal body.
        VoxelModel bodyModel = RedEyes && _gl != null
            // Built once, on first use.
            ? _bodyRedEyes ??= Part(_gl, RedEyed(_bodyPainter), _worldHeight)
            : _body;
        bodyModel.DrawWithMatrix(shader, position, body);

        if (_hair != null && ShowsHair(equipment))
        {
            _hair.DrawWithMatrix(shader, position, body);
        }
        _legLeft.DrawWithMatrix(shader, position, legLeftMatrix);
        _legRight.DrawWithMatrix(shader, position, legRightMatrix);
        _armLeft.DrawWithMatrix(shader, position, matrices.ArmLeft);
        _armRight.DrawWithMatrix(shader, position, matrices.ArmRight);

        // The worn armour rides the same matrices as the body it is worn on; the leg
        // pieces are shifted down by the armour's leg offset.
        Matrix4x4 legLift = Matrix4x4.CreateTranslation(0f, -(float)WornArmour.LegLift, 0f);
        _armour?.Body?.DrawWithMatrix(shader, position, body);
        _armour?.LegLeft?.DrawWithMatrix(shader, position, legLift * legLeftMatrix);
        _armour?.LegRight?.DrawWithMatrix(shader, position, legLift * legRightMatrix);
    }

    /// The grips that take both hands on the handle.
    public static bool IsTwoHand(HeldStyle style)
        => style is HeldStyle.TwoHandSword or HeldStyle.TwoHandAxe;

    /// Whether the held weapon takes both hands: nothing stowed, the off hand free,
    /// no pair of blades and no shield.
    internal static bool TwoHanded(in CharacterState state)
        => !state.Stowed && !state.HandOther && !state.DualBlades && !state.Shield
            && state.Held is Archetype held
            && Belnozo.Entities.SwingSets.BothHands(Belnozo.Entities.SwingSets.Of(held, state.Sheath));

    internal static bool SpearGrip(in CharacterState state) => state.Held == Archetype.Spear;

    private static bool TwoHandedAxe(in CharacterState state)
        => state.Held is Archetype a
            && Belnozo.Entities.SwingSets.AxeFamily(Belnozo.Entities.SwingSets.Of(a, state.Sheath));

    /// What the hand actually takes up. An aimed or thrown spear takes the aimed
    /// spear hold; otherwise aiming drops a two-handed grip to the standard one.
    internal static HeldStyle Reconciled(in CharacterState state, HeldStyle style)
    {
        // The aimed spear hold wins over every other rule, but only for the Spear or TwoHandSword
        // style. Any other style on a spear goes on to the two-handed rules below.
        if (state.Held == Archetype.Spear && (state.IsAiming || state.ThrowProgress > 0f)
            && style is HeldStyle.Spear or HeldStyle.TwoHandSword)
            return HeldStyle.SpearAim;

        if (!IsTwoHand(style))
            return style;
        // Aiming or throwing never keeps a two-handed grip. It always falls to Standard, even for
        // an axe.
        if (state.IsAiming || state.ThrowProgress > 0f)
            return HeldStyle.Standard;
        // A two-handed style on a figure that cannot use both hands drops to its one-handed
        // counterpart.
        return TwoHanded(state)
            ? (TwoHandedAxe(state) ? HeldStyle.TwoHandAxe : HeldStyle.TwoHandSword)
            : OneHanded(style);
    }

    /// The one-handed grip a two-handed style falls back to.
    public static HeldStyle OneHanded(HeldStyle style) => style switch
    {
        HeldStyle.TwoHandSword => HeldStyle.Standard,
        HeldStyle.TwoHandAxe => HeldStyle.AxeRest,
        _ => style
    };

    /// How far out from the body the chest armour bulges, scaled to the character's height.
    public static float ChestBulgeOf(Belnozo.Items.Equipment equipment, float characterHeight)
    {
        Belnozo.Items.ArmourBlueprint? chest =
            equipment.Get(Belnozo.Items.EquipSlot.Chest)?.ArmourForge;
        // Returns 0 when no chest piece is worn, or when the chest slot holds a piece of another
        // kind.
        if (chest == null || chest.Kind != Belnozo.Items.ArmourPieceKind.Chest)
            return 0f;

        // The deepest filled cell of the plate, past the body's own depth.
        int deepest = 2;
        foreach (Belnozo.Items.ArmourCellData cell in chest.Cells)
        {
            if (cell.Z > deepest) deepest = cell.Z;
        }
        // For example, a deepest cell at Z 5 on a figure 25 high gives (5 − 2) × 1 = 3.
        return (deepest - 2) * (characterHeight / 25f);
    }

    /// How the pose takes this kind of weapon while the hand is at rest.
    public static HeldStyle RestStyleFor(Belnozo.Items.Archetype archetype) => archetype switch
    {
        Belnozo.Items.Archetype.Axe => HeldStyle.AxeRest,
        Belnozo.Items.Archetype.Pickaxe => HeldStyle.AxeRest,
        Belnozo.Items.Archetype.Bow => HeldStyle.BowRest,
        Belnozo.Items.Archetype.Musket => HeldStyle.MusketRest,
        _ => HeldStyle.Standard
    };

    /// The rest style for a kind of weapon carried from the given sheath: ranged kinds
    /// keep their own rest, melee weapons that take both hands get the two-handed grip.
    public static HeldStyle RestStyleFor(Belnozo.Items.Archetype archetype, Belnozo.Items.SheathSlot slot)
    {
        // Ranged kinds are checked first, so a ranged archetype never gets a two-handed melee
        // grip, even if its swing set takes both hands.
        if (Belnozo.Items.Archetypes.IsRanged(archetype))
            return RestStyleFor(archetype);

        Belnozo.Entities.SwingSet set = Belnozo.Entities.SwingSets.Of(archetype, slot);
        if (Belnozo.Entities.SwingSets.BothHands(set))
            return Belnozo.Entities.SwingSets.AxeFamily(set) ? HeldStyle.TwoHandAxe : HeldStyle.TwoHandSword;

        return RestStyleFor(archetype);
    }

    /// The rest style for a particular item: pistols take the pistol rest, ranged
    /// kinds their own rest, and melee weapons that take both hands the two-handed grip.
    public static HeldStyle RestStyleFor(Belnozo.Items.ItemDefinition item)
    {
        // Pistols are checked before the ranged test, so they take the pistol rest rather than the
        // musket rest.
        if (Belnozo.Items.Guns.IsPistol(item))
            return HeldStyle.PistolRest;

        if (Belnozo.Items.Archetypes.IsRanged(item.Archetype))
            return RestStyleFor(item.Archetype);

        Belnozo.Entities.SwingSet set = Belnozo.Entities.SwingSets.Of(item);
        if (Belnozo.Entities.SwingSets.BothHands(set))
            return Belnozo.Entities.SwingSets.AxeFamily(set) ? HeldStyle.TwoHandAxe : HeldStyle.TwoHandSword;

        return RestStyleFor(item.Archetype);
    }

    /// How far along the handle the right hand's grip sits. Pulling the weapon down
    /// by the grip puts the butt near the wrist instead of floating a handle's length
    /// out in front.
    public static float GripOffset(HeldStyle style, float worldHeight, float itemScale)
    {
        Belnozo.Core.CombatConfig combat = Belnozo.Core.CombatTuning.Current;
        return style switch
        {
            HeldStyle.AxeRest => worldHeight * itemScale * combat.AxeGripFraction,
            HeldStyle.TwoHandSword => WorldScale.ToVoxels(combat.TwoHandGripSwordMetres),
            HeldStyle.TwoHandAxe => WorldScale.ToVoxels(combat.TwoHandGripAxeMetres),
            _ => WorldScale.ToVoxels(combat.GripScootMetres)
        };
    }

    /// The grip, capped for two-handed styles at 0.4 of the item's own filled length.
    public static float GripOffset(HeldStyle style, ItemFrame item, float itemScale)
    {
        float grip = GripOffset(style, item.WorldHeight, itemScale);
        if (!IsTwoHand(style))
            return grip;

        // The filled length runs from the lowest to the highest filled row. For example, 10 rows
        // at scale 1 and item scale 1 caps the grip at 4.
        float length = (item.FilledHigh.Y - item.FilledLow.Y) * item.Scale * itemScale;
        return MathF.Min(grip, 0.4f * length);
    }

    /// The grip a fighting pose holds the item at, deepened further during a plunge.
    internal static float GripOf(HeldStyle style, ItemFrame item, float itemScale, in BlowPose? fighting, float handsOn)
    {
        float grip = CarriedGrip(style, item, itemScale, handsOn);
        // Without a blow, or with a plunge of zero or less, the carried grip is returned
        // unchanged.
        if (fighting is not BlowPose blow || blow.Plunge <= 0f)
            return grip;

        return grip + PlungeShift(item, itemScale, grip, blow.Plunge);
    }

    /// The carried grip. Only the two-handed axe changes it: carried with the off hand
    /// elsewhere it grips shallower, blending back to the full grip as both hands come on.
    internal static float CarriedGrip(HeldStyle style, ItemFrame item, float itemScale, float handsOn)
    {
        float grip = GripOffset(style, item, itemScale);
        if (style != HeldStyle.TwoHandAxe)
            return grip;

        // handsOn is clamped, so values outside 0 to 1 give the shallow or full grip. The shallow
        // grip never exceeds the full one.
        return float.Lerp(
            MathF.Min(grip, WorldScale.ToVoxels(Belnozo.Core.CombatTuning.Current.TwoHandCarryGripAxeMetres)),
            grip,
            Math.Clamp(handsOn, 0f, 1f));
    }

    /// The deepening GripOf applies on a plunge, on its own so the floor-contact
    /// matrix can add it freshly instead of reusing a grip that already has it in.
    internal static float PlungeShift(ItemFrame item, float itemScale, float grip, float plunge)
    {
        // This is the handle length left above the grip, less the shield allowance. It never goes
        // negative, so a plunge can only deepen the grip.
        float reach = (item.FilledHigh.Y - item.LocalPivot.Y) * item.Scale * itemScale - grip
            - WorldScale.ToVoxels(ShieldScale);
        return MathF.Max(0f, reach) * Math.Clamp(plunge, 0f, 1f);
    }

    /// A held item follows the right arm's own orientation rather than staying
    /// axis-aligned: the item's model is scaled to its size, offset along the handle
    /// so its grip lands in the right fist, and turned with the arm.
    public Matrix4x4 HeldItemTransform(VoxelModel item, Belnozo.Core.Player player, bool holdingItem, float itemScale, HeldStyle style = HeldStyle.Standard)
        => HeldItemTransform(item, CharacterState.Of(player), holdingItem, itemScale, style);

    public Matrix4x4 HeldItemTransform(VoxelModel item, CharacterState player, bool holdingItem, float itemScale, HeldStyle style = HeldStyle.Standard)
        => HeldItemTransform(item.Frame, player, holdingItem, itemScale, style);

    public Matrix4x4 HeldItemTransform(ItemFrame item, CharacterState player, bool holdingItem, float itemScale, HeldStyle style = HeldStyle.Standard)
        => HeldItemTransform(item, player, PoseFor(player, holdingItem), holdingItem, itemScale, style);

    internal Matrix4x4 HeldItemTransform(ItemFrame item, CharacterState player, Pose pose,
        bool holdingItem, float itemScale, HeldStyle style = HeldStyle.Standard)
    {
        // The style is reconciled first, so every check below sees the grip the hand actually
        // takes.
        style = Reconciled(player, style);

        // Until aim-in finishes, the aimed spear is blended separately rather than rigged.
        if (style == HeldStyle.SpearAim && AimInOf(player) < 1f)
            return SpearAimBlend(item, player, pose, holdingItem, itemScale);

        Vector3 strikeOffset = EatReach(player, pose) + SpearReach(player, pose);
        Vector3 handCentre = PointOnLimb(ModelLibrary.HandRight, ModelLibrary.ShoulderRight, pose.ArmRight, pose.ArmYaw) + GapArmRight + strikeOffset;
        BodyFrame frame = FrameOf(player, pose);
        Matrix4x4 Root(Vector3 at) => frame.Place(Matrix4x4.CreateTranslation(at), true, pose.Bob);

        // The aimed hold always uses the bow aim angles, whatever the current arm pose is.
        float armSwing = BowAimArmRight;
        float armYaw = BowAimYawRight;
        // The hand as it sits in the aimed hold.
        Vector3 heldHand = PointOnLimb(ModelLibrary.HandRight, ModelLibrary.ShoulderRight,
            armSwing, armYaw) + GapArmRight;
        Vector3 offHand = PointOnLimb(ModelLibrary.HandLeft, ModelLibrary.ShoulderLeft,
            pose.ArmLeft, pose.ArmYawLeft) + GapArmLeft;

        Matrix4x4 figureScale = GrowOf(player) != 1f ? Matrix4x4.CreateScale(GrowOf(player)) : Matrix4x4.Identity;

        // The rigged hold: one code path sizing, placing and posing the ranged weapons;
        // the aimed spear hands it its own hold.
        RangedHold.SpearHold? spear = style == HeldStyle.SpearAim ? SpearHoldOf(item, itemScale, player, pose) : null;
        // A non-null result means a rigged ranged hold, which returns before the melee path.
        // Growth is applied last, about the figure origin.
        if (RangedHold.Transform(style, item.CentreAndScale(itemScale), item.WorldHeight, itemScale,
            handCentre, heldHand, player.AimPitch, player.FireRecoil,
            player.ChestBulge, Root,
            player.ReloadProgress, offHand, spear) is Matrix4x4 ranged)
            return ranged * figureScale;

        // Melee has no rigged hold.
        MeleeHoldOf rested = MeleeHold(item, player, pose, holdingItem, itemScale, style);
        return rested.Local * Root(rested.Seated) * figureScale;
    }

    private MeleeHoldOf MeleeHold(ItemFrame item, CharacterState player, Pose pose,
        bool holdingItem, float itemScale, HeldStyle style)
    {
        // Unlike HeldItemTransform, the melee hand omits the spear reach.
        Vector3 strikeOffset = EatReach(player, pose);
        Vector3 handCentre = PointOnLimb(ModelLibrary.HandRight, ModelLibrary.ShoulderRight,
            pose.ArmRight, pose.ArmYaw) + GapArmRight + strikeOffset;
        Vector3 shoulderAnchor = (ModelLibrary.ShoulderRight - _pivot) * Scale + GapArmRight + strikeOffset;
        // The weapon is seated a grip depth into the fist, measured along the line from the
        // shoulder to the hand.
        Vector3 seated = SeatInHand(handCentre, shoulderAnchor,
            WorldScale.ToVoxels(Belnozo.Core.CombatTuning.Current.GripDepthMetres));

        BodyFrame frame = FrameOf(player, pose);
        Matrix4x4 Root(Vector3 at) => frame.Place(Matrix4x4.CreateTranslation(at), true, pose.Bob);

        // Resting: the weapon hangs at the rest pitch, the axe family leaning further.
        float restPitch = Belnozo.Core.CombatTuning.Current.RestWeaponPitchDegrees;
        if (style == HeldStyle.AxeRest)
            restPitch += Belnozo.Core.CombatTuning.Current.AxeRestPitchDegrees;
        float restAngle = restPitch * (MathF.PI / 180f);
        BlowPose? fighting = FightingPose(player, holdingItem);
        float grip = GripOf(style, item, itemScale, fighting, pose.Grip);

        Vector3 carryNudge = CarryNudge(style) * CarryWeightOf(player);

        // Keeps the weapon's head clear of the floor.
        FloorGuard maul = FloorGuardFor(player, fighting, item, itemScale, grip,
            Root(seated), GrowOf(player));

        // How far both hands are on a carried two-handed weapon.
        float? carryHandsOn = holdingItem && IsTwoHand(style)
            ? TwoHandCarryOffset(player, Belnozo.Core.CombatTuning.Current, CarryReachOf(Settled(player)))
            : null;

        // The grip shift runs down the handle before the blade attitude turns the item. The carry
        // nudge is applied after that, in the posed frame.
        Matrix4x4 hold = BladeAttitude(player, pose, fighting, restAngle, in maul,
            carryHandsOn, false).Apply(
            item.CentreAndScale(itemScale) * Matrix4x4.CreateTranslation(0f, -grip, 0f))
            * Matrix4x4.CreateTranslation(carryNudge);

        return new MeleeHoldOf(hold, seated, grip);
    }

    /// The off hand's matrix over its weapon, and its hand anchor for the sheath
    /// glide. One route for the resting hold and a blow alike.
    private MeleeHoldOf OffMeleeHold(ItemFrame item, CharacterState player, Pose pose, float itemScale)
    {
        var combat = Belnozo.Core.CombatTuning.Current;
        HeldStyle style = PairRestStyle(player);
        Vector3 handCentre = PointOnLimb(ModelLibrary.HandLeft, ModelLibrary.ShoulderLeft,
            pose.ArmLeft, pose.ArmYawLeft) + GapArmLeft;
        Vector3 shoulderAnchor = (ModelLibrary.ShoulderLeft - _pivot) * Scale + GapArmLeft;
        Vector3 seated = SeatInHand(handCentre, shoulderAnchor,
            WorldScale.ToVoxels(Belnozo.Core.CombatTuning.Current.GripDepthMetres));

        BodyFrame frame = FrameOf(player, pose);
        Matrix4x4 Root(Vector3 at) => frame.Place(Matrix4x4.CreateTranslation(at), true, pose.Bob);

        float restPitch = combat.RestWeaponPitchDegrees;
        if (style == HeldStyle.AxeRest)
            restPitch += combat.AxeRestPitchDegrees;
        // Only a blow with a positive off-hand part drives the off blade. Otherwise it rests.
        BlowPose? blow = FightingPose(player, true)
            is { Off: > 0f } p ? Belnozo.Entities.SwingContact.OffBlade(p) : null;
        // The off hand uses the plain grip, with no carry blend and no plunge shift.
        float grip = GripOffset(style, item, itemScale);

        // Same carry nudge as the right hand.
        Vector3 carryNudge = CarryNudge(style) * CarryWeightOf(player);

        FloorGuard maul = FloorGuardFor(player, blow, item, itemScale, grip,
            Root(seated), GrowOf(player));

        float restAngle = restPitch * (MathF.PI / 180f);
        Matrix4x4 level = BladeAttitude(player, pose, blow, restAngle, in maul,
            null, true).Apply(item.CentreAndScale(itemScale)
            * Matrix4x4.CreateTranslation(0f, -grip, 0f))
            * Matrix4x4.CreateTranslation(carryNudge);
        return new MeleeHoldOf(level, seated, grip);
    }

    /// The butt end of a held item's own frame: the pivot's X and Z at the lowest
    /// filled row. Shared between the glide and its target pose.
    internal static Vector3 ButtPointOf(ItemFrame frame)
        => new(frame.LocalPivot.X, frame.FilledLow.Y, frame.LocalPivot.Z);

    /// The character's growth in force, 1 when there is none.
    public static float GrowOf(in CharacterState state) => state.Grow > 0f ? state.Grow : 1f;

    /// A one-handed held item seated in the left, off hand: same placement
    /// convention as HeldItemTransform's right hand, about the matching
    /// limb pivot.
    public Matrix4x4 OffHandItemTransform(VoxelModel item, CharacterState player, float itemScale, HeldStyle style)
        => OffHandItemTransform(item.Frame, player, itemScale, style);

    public Matrix4x4 OffHandItemTransform(ItemFrame item, CharacterState player, float itemScale, HeldStyle style)
        => OffHandItemTransform(item, player, PoseFor(player, true), itemScale, style);
}
