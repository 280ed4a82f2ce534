using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Animation;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    /// <summary>
    /// A creature for the unarmed arbitration: a torso with an arm on either side. The material and the hardness are
    /// fixed at bone and 16.
    /// <para>
    /// <paramref name="rightHand"/> puts a hand on the free end of the right arm, <paramref name="innerRightHand"/> on an
    /// inner cell of that arm and <paramref name="handOnTrunk"/> on the trunk; <paramref name="leftHand"/> puts one on the
    /// far end of the other arm. The joint flags choose whether the arm joints and a leg joint are marked.
    /// </para>
    /// </summary>
    private static MobBlueprint HandedCreature(
        bool rightHand = true, bool innerRightHand = false, bool handOnTrunk = false,
        bool armJoints = true, bool legJoint = false,
        float heightMetres = 2f, bool leftHand = false)
    {
        var design = new MobDesign { Name = "Fixture" };

        // The torso
        for (int y = 0; y <= 20; y++)
            for (int x = 30; x <= 33; x++)
                design.Paint(x, y, 16, MobMaterial.Bone);

        // The arms, one on either side of the torso
        for (int y = 14; y <= 18; y++)
        {
            for (int x = 29; x >= 26; x--) design.Paint(x, y, 16, MobMaterial.Bone);
            for (int x = 34; x <= OuterHandX; x++) design.Paint(x, y, 16, MobMaterial.Bone);
        }

        design.MarkFoot(30, 0, 16);
        if (armJoints)
        {
            design.MarkJoint(MobJointKind.Arm, 29, 16, 16);
            design.MarkJoint(MobJointKind.Arm, 34, 16, 16);
        }
        if (legJoint)
            design.MarkJoint(MobJointKind.Leg, 30, 8, 16, 33, 8);

        if (rightHand) design.MarkHand(OuterHandX, 14, 16);             // the free tip of the arm
        if (innerRightHand) design.MarkHand(35, 17, 16);                // an inner cell of the arm
        if (handOnTrunk) design.MarkHand(31, 18, 16);                   // on the trunk
        if (leftHand) design.MarkHand(26, 14, 16);                      // the far end of the other arm

        var blueprint = design.ToBlueprint("fixture", new MobBlueprint
        {
            HeightMetres = heightMetres, HealthPoints = 40, DamagePoints = 4,
            WalkSpeedMetres = 1.5f, ChaseSpeedMetres = 3f, AttackRangeMetres = 1f,
            AttackInterval = 1f, RangedInterval = 1f,
            Aggressive = true, Temper = MobTemper.Aggressive
        });
        return blueprint;
    }

    /// <summary>
    /// A creature with a torso and a single arm running from the shoulder up to the hand at <see cref="HangingHand"/>.
    /// A blueprint rather than a created mob so that each check places and builds its own.
    /// </summary>
    private static MobBlueprint HangingArmCreature(float heightMetres = 2f)
    {
        var design = new MobDesign { Name = "Hanger" };
        for (int y = 0; y <= 20; y++)
            for (int x = 30; x <= 33; x++)
                design.Paint(x, y, 16, MobMaterial.Bone);
        design.Paint(34, 18, 16, MobMaterial.Bone); // the connection to the torso
        for (int y = 18; y >= HangingHand.Y; y--) design.Paint(HangingHand.X, y, 16, MobMaterial.Bone);
        design.MarkFoot(30, 0, 16);
        design.MarkJoint(MobJointKind.Arm, 34, 18, 16, 34, HangingHand.Y);
        design.MarkHand(HangingHand.X, HangingHand.Y, 16);
        return design.ToBlueprint("hanger", new MobBlueprint
        {
            HeightMetres = heightMetres, HealthPoints = 40, DamagePoints = 4,
            WalkSpeedMetres = 1.5f, ChaseSpeedMetres = 3f, AttackRangeMetres = 1f,
            AttackInterval = 1f, RangedInterval = 1f,
            Aggressive = true, Temper = MobTemper.Aggressive
        });
    }

    /// <summary>
    /// Puts a musket-holding creature into a live entity world, with a player standing at the creature's own eye level
    /// <paramref name="standOff"/> away, lets it shoot and returns where its shot appeared, together with the muzzle, eye
    /// and target that the renderer's weapon transform reported.
    /// </summary>
    private static CreatureShot ShootAtEyeLevel(VoxelWorld world, ItemDatabase items, float heightMetres, float standOff, int ticks = 40)
    {
        var print = HangingArmCreature(heightMetres);
        print.RangedWeapon = "musket";
        print.RangedRangeMetres = 60f;
        print.AggroRangeMetres = 80f;
        print.RangedInterval = 0.5f;

        var spot = new Vector3(0f, 160f, 0f);
        var entities = new EntityManager(world, items, 7);
        var kind = MobKind.FromBlueprint(print);
        var shooter = new Mob(kind, spot, 1, new Random(3)) { Facing = 0f };
        // The player's height offset is the shooter's eye height above its spot, so the shot is
        // fired level; standOff moves the player along +X only, and the shooter faces 0.
        var player = new Player { Position = spot + new Vector3(standOff, EntityManager.MobEye(shooter).Y - spot.Y, 0f) };
        entities.ApplyDesign(shooter, print);
        entities.AddMobForChecks(shooter);
        EntityManager.SetStateForChecks(shooter, MobState.Chase);

        // The transform the renderer draws the weapon with: the measured body and the blueprint's weapon grip
        var body = CreatureHold.MeasureBody(print);
        // WeaponGrip is taken as non-null here; the hanging-arm creature marks a hand and an arm
        // joint, which this relies on to yield a grip.
        var grip = MobArms.WeaponGrip(print)!.Value;
        Vector3 seen = Vector3.Zero;
        Vector3 seenEye = Vector3.Zero, seenTarget = Vector3.Zero;
        // The locator records the muzzle, eye and target it computed on each call, so the returned
        // values are those of the last call before the loop stopped, or zero if it was never
        // called.
        entities.MuzzleLocator = m =>
        {
            var weapon = m.Outfit?.MainHand;
            // A mob with nothing in its main hand has no muzzle, and the locator reports that as
            // null.
            if (weapon == null) return null;
            var frame = new CreatureHold.ShooterState(m.Facing, m.VisualScale, m.WalkPhase, m.WalkIntensity, m.Aiming,
                weapon.Archetype, false, m.AimPitch, m.FireRecoil, m.ThrowProgress,
                default, 0f, false, false, 0f, default, null, m.ReloadProgress);

            var muzzle = CreatureHold.MuzzleWorld(in grip, in frame, in body, SceneRenderer.CarryStyleFor(weapon, m.Aiming, false, false),
                RangedHold.ReleaseUnits(weapon), RangedHold.ModelHeightVoxels,
                RangedHold.ItemScaleFor(weapon) * CreatureHold.WeaponSizeFor(print), VoxelModel.Pivot, RangedHold.ModelUnitScaleOf(weapon), m.Feet);
            seen = muzzle;
            seenEye = EntityManager.MobEye(m);
            seenTarget = ((ICombatTarget)player).Position;
            return muzzle;
        };
        Projectile? mine = null;
        var last = shooter.State;
        // The loop stops at the first tick that finds a projectile from this shooter, so at most
        // one shot is reported; with the default 40 ticks at 1/60 s that is two-thirds of a second
        // of game time.
        for (int i = 0; i < ticks && mine == null; i++)
        {
            entities.Update(1f / 60f, player);
            mine = entities.Projectiles.FirstOrDefault(p => ReferenceEquals(p.Shooter, shooter));
            last = shooter.State;
        }
        // The position is null when no shot appeared within the ticks; the last state shows what
        // the shooter was doing instead.
        return new CreatureShot(mine?.Position, seen, seenEye, seenTarget, last);
    }

    private static ItemDefinition ForgedMusket(int barrelColumns)
    {
        var forge = new ForgeDesign(ForgeWeaponKind.Musket);
        // The stock takes the left quarter of the forge width; for a width of 16, columns 0 to 3
        // are wood and the barrel starts at column 4.
        int half = forge.Width / 4;
        // Filling starts at the core column and spreads outward, first to the left and then to the
        // right, so every wood cell placed after it sits beside one already there.
        var order = new List<int> { forge.CoreColumn };
        for (int ox = forge.CoreColumn - 1; ox >= 0; ox--) order.Add(ox);
        for (int ox = forge.CoreColumn + 1; ox < half; ox++) order.Add(ox);
        foreach (int ox in order)
            for (int oy = 0; oy <= 3; oy++)
                if (forge.At(ox, oy, ForgeLayer.Middle) == null)
                    forge.TryPlace(ox, oy, ForgeLayer.Middle, ForgeMaterial.Wood);
        // The barrel is one row of iron along the top row of the stock, row 3, running
        // barrelColumns cells to the right of the stock.
        for (int x = half; x < half + barrelColumns; x++)
            forge.TryPlace(x, 3, ForgeLayer.Middle, ForgeMaterial.Iron);
        return forge.ToItemDefinition();
    }

    private static ItemDefinition ForgedBow()
    {
        var forge = new ForgeDesign(ForgeWeaponKind.Bow);
        // A full-height wooden staff up the core column
        for (int y = 0; y < forge.Height; y++)
            if (forge.At(forge.CoreColumn, y, ForgeLayer.Middle) == null)
                forge.TryPlace(forge.CoreColumn, y, ForgeLayer.Middle, ForgeMaterial.Wood);
        return forge.ToItemDefinition();
    }

    private static ItemDefinition ForgedSpear(int rows)
    {
        var forge = new ForgeDesign(ForgeWeaponKind.Spear);
        // Rows beyond the forge height are clamped, so asking for more rows than fit gives a
        // full-height shaft.
        for (int y = 0; y < Math.Min(rows, forge.Height); y++)
            if (forge.At(forge.CoreColumn, y, ForgeLayer.Middle) == null)
                forge.TryPlace(forge.CoreColumn, y, ForgeLayer.Middle, ForgeMaterial.Iron);
        return forge.ToItemDefinition();
    }

    /// <summary>
    /// The pose for the geometry checks, with the remaining fields left at their defaults.
    /// </summary>
    private static CreatureHold.ShooterState ShooterFrame(
        Archetype held, bool aiming, float facing = 0f, float aimPitch = 0f, float fireRecoil = 0f,
        float walkPhase = 0f, float walkIntensity = 0f, float scale = 1f, bool pistol = false)
        => new(facing, scale, walkPhase, walkIntensity, aiming, held, pistol, aimPitch, fireRecoil,
            0f, default, 0f, false, false, 0f, default, null, 0f);

    /// <summary>
    /// The rotation is about Y by the negated facing, followed by a shift to the feet; a facing of
    /// 0 leaves the creature-space point unrotated.
    /// </summary>
    private static Vector3 IntoWorld(Vector3 inCreature, float facing, Vector3 feet)
        => Vector3.Transform(inCreature, Matrix4x4.CreateRotationY(-facing)) + feet;

    /// <summary>
    /// The turn between two directions measured in the XY plane, about the z axis, rather than as a three-dimensional
    /// rotation.
    /// </summary>
    private static float TurnInSwingPlane(Vector3 from, Vector3 to)
        => MathF.Atan2(to.Y, to.X) - MathF.Atan2(from.Y, from.X);

    private static CreatureOverlay ArmClip(float arms) => new() { Arms = arms, HasArms = true };

    private static bool Fits(Player player, ItemDefinition item) => !player.GiveOrDrop(item).Spilled;

    /// <summary>A check that THROWS counts as failed, named, with where it threw - not as an unnamed unhandled exception that kills the run.</summary>
    private static int Check(string name, Func<bool> test)
    {
        // A check counts 1 toward the failure total when it returns false or throws, and 0 when it
        // passes.
        try { bool ok = test(); Console.WriteLine("  " + (ok ? "pass" : "FAIL") + "  " + name); return ok ? 0 : 1; }
        catch (Exception e)
        {
            Console.WriteLine("  ERROR  " + name + ": " + e.Message);
            // Only the first stack frame that mentions Belnozo is printed, which points at the
            // game code rather than at framework frames; with no such frame only the message is
            // shown.
            var site = (e.StackTrace ?? "").Split(Environment.NewLine).FirstOrDefault(f => f.Contains("Belnozo"))?.Trim();
            if (site != null) Console.WriteLine("         " + site);
            return 1;
        }
    }

    /// <summary>
    /// The lowest corner of a structure's floor. With <paramref name="asBuilt"/>, the minimum over the replayed cells whose
    /// material is FLOOR; otherwise the minimum over the rectangles of the FLOOR operations.
    /// </summary>
    private static (int X, int Z) StampedFloorMin(string structure, bool asBuilt = false)
    {
        if (asBuilt)
        {
            var cells = StructureCells.Replay(StructureLibrary.Find(structure).Ops, false).Where(kv => string.Equals(kv.Value, "FLOOR", StringComparison.OrdinalIgnoreCase)).Select(kv => kv.Key).ToList();
            // Cell keys are tuples whose first and third items are X and Z, so the second item,
            // the height, is ignored.
            return (cells.Min(c => c.Item1), cells.Min(c => c.Item3));
        }
        var ops = StructureLibrary.Find(structure).Ops.Where(o => string.Equals(o.Material, "FLOOR", StringComparison.OrdinalIgnoreCase)).ToList();
        // Each operation's rectangle may run either way, so both corners are compared. Min throws
        // when a structure has no FLOOR, and Check reports that as an error.
        return (ops.Min(o => Math.Min(o.X0, o.X1)), ops.Min(o => Math.Min(o.Z0, o.Z1)));
    }

    private static (int X, int Z) DesignFloorMin(BuildingBlueprint design)
    {
        // A fixed-footprint design measures its floor from its foundation cells; a free-form one
        // measures only the cells whose block is FLOOR, compared case-sensitively here, unlike the
        // stamped side.
        if (!design.IsFreeForm) return (design.Foundation.Min(c => c.X), design.Foundation.Min(c => c.Z));
        var cells = FreeBuilding.Open(design).BlockCells.Where(kv => kv.Value == "FLOOR").Select(kv => kv.Key).ToList();
        return (cells.Min(c => c.Item1), cells.Min(c => c.Item3));
    }

    /// <summary>
    /// Where a furniture piece's cell is expected to land in the world: the design coordinate is mapped through the
    /// difference between the design's floor and the stamped structure's floor, then through the structure's placement.
    /// </summary>
    private static (int X, int Z) ExpectedPieceCell(string structure, int centreX, int centreZ, int buildingRotation, BuildingFurnitureItem item)
    {
        var feature = new StructureFeature(
            StructureLibrary.Prefab(structure, BuildStyle.ForBiome(Biome.Plains))!,
            new StepTerrain(0, 0, 0), centreX, centreZ, 0, buildingRotation, 1ul);
        var extent = BuildingDesign.FurnitureHalfExtent(BuildingDesign.ResolveAsset(item.AssetId), item.Rotation);
        var design = BuildingDesign.ResolveDesign(structure)!;
        // The stamped floor is measured the same way as the design floor: replayed cells for
        // free-form designs and operation rectangles otherwise, so the two minimums line up.
        var (oX, oZ) = StampedFloorMin(structure, design.IsFreeForm);
        var (aX, aZ) = DesignFloorMin(design);
        // The piece's offset from the design floor is added to the stamped floor, then shifted by
        // half the piece's rotated extent to reach its centre; for example, a floor at 5, a design
        // floor at 2 and a piece at 4 with extent 0.5 gives 7.5.
        float cellX = oX + (item.X - aX) + extent.Item1, cellZ = oZ + (item.Z - aZ) + extent.Item2;
        var world = feature.ToWorldPoint(cellX, cellZ);
        // Flooring rather than truncation keeps negative world coordinates in the correct cell, so
        // -0.5 maps to -1.
        return ((int)MathF.Floor(world.Item1), (int)MathF.Floor(world.Item2));
    }

    /// <summary>
    /// Whether the chest test structure and its saved interior design are available; reports which one is missing.
    /// </summary>
    private static bool ChestTestFixtureReady()
    {
        // Both the prefab and its saved design are needed, because ExpectedPieceCell uses both and
        // applies the null-forgiving operator to each.
        if (StructureLibrary.Prefab(ChestTestStructure, BuildStyle.ForBiome(Biome.Plains)) == null)
        {
            Console.WriteLine("    " + ChestTestStructure + " is not in this library - these checks need it standing");
            return false;
        }
        if (BuildingDesign.ResolveDesign(ChestTestStructure) == null)
        {
            Console.WriteLine("    " + ChestTestStructure + " has no saved interior design - these checks need one");
            return false;
        }
        return true;
    }
}
