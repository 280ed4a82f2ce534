using System.Numerics;
using Belnozo.Core;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Rendering;

public sealed partial class SceneRenderer : IDisposable
{
    private void DrawCreatures(VoxelWorld world, EntityManager entities, Vector3 eye, float cullRadius)
    {
        foreach (Mob mob in entities.Mobs)
        {
            if (!mob.IsAlive || mob.Unseen) continue;
            if (!DrawsEntityAt(mob.Feet, eye, cullRadius)) continue;
            MoveWith(mob, mob.VisualFeet);
            // The scope is disposed at the end of each loop pass, so the wielded idle time applies
            // to this creature's draws alone.
            using var _ = WeaponRest.Wielded(mob.WeaponIdleSeconds);

            // The full person rig first; a designed rig for it overrides the model
            CharacterRig? rig = PersonRig(mob);
            // Only one of rig, standing and model is looked up: each later one runs only when
            // every earlier one came back null.
            DesignedMobRig? standing = rig == null ? MobRig(mob) : null;
            VoxelModel? model = rig == null && standing == null ? MobModel(mob) : null;
            // A creature with no person rig, designed rig or model is skipped rather than drawn as
            // anything.
            if (rig == null && standing == null && model == null) continue;
            float swell = mob.VisualScale * WindupSwell(mob);   // the brace coming on
            Vector3 feet = mob.VisualFeet;
            // The flash is set per creature and is reset to zero after the loop, so it cannot leak
            // into later draws.
            _shader.SetFloat("uFlash", mob.HitFlashStrength * DecalXRayAlpha);
            // Light is sampled at half the creature's height rather than at its feet, so a body
            // standing on a dark block is not lit as dark.
            SetLightOverride(world, mob.Feet + new Vector3(0, mob.Kind.Height * 0.5f, 0f), 0f);
            if (rig != null)
            {
                UsePalette(null);
                Equipment outfit = mob.Outfit ?? EmptyOutfit;
                // The last argument tells the rig whether a main-hand item is held, which it uses
                // to pose the arms.
                rig.Draw(_shader, PersonStateOf(mob), outfit, outfit.MainHand != null);
                // The weapon in hand, posed the way its Archetype is held
                ItemDefinition? mainHand = outfit.MainHand;
                if (mainHand != null && HeldWeaponShown(mob)
                    && ResolveItemModel(mainHand) is { } heldModel)
                {
                    // Forged shapes carry their own colours, so the item tint is applied only to
                    // items without one.
                    UsePalette(HasForgedShape(mainHand) ? null : mainHand.Visual);
                    float heldScale = RangedHold.ItemScaleFor(mainHand);
                    CharacterState heldState = PersonStateOf(mob);
                    CharacterRig.HeldStyle heldStyle =
                        CarryStyleFor(mainHand, mob.AimShown, mob.ReloadProgress > 0f,
                            mob.ThrowProgress > 0f);
                    heldModel.DrawWithMatrix(_shader, feet,
                        rig.HeldItemTransform(heldModel, heldState, true, heldScale, heldStyle));
                    UsePalette(null);
                    // The nocked arrow is shown only while aiming a bow and while recoil is at or
                    // below 0.35, so it vanishes in the moment after a shot.
                    if (heldStyle == CharacterRig.HeldStyle.BowAim
                        && mob.FireRecoil <= 0.35f)
                    {
                        UsePalette(null);
                        _arrowFlight.DrawWithMatrix(_shader, feet,
                            rig.HeldItemTransform(_arrowFlight, heldState, true, 1f,
                                CharacterRig.HeldStyle.ArrowNocked));
                    }
                    // The off hand is drawn only inside the main-hand branch, so a person rig with
                    // an empty main hand draws no off-hand item.
                    ItemDefinition? offHand = mob.OffHand;
                    if (offHand != null
                        && ResolveItemModel(offHand) is { } offModel)
                    {
                        UsePalette(HasForgedShape(offHand) ? null : offHand.Visual);
                        offModel.DrawWithMatrix(_shader, feet, rig.OffHandItemTransform(offModel,
                            heldState, RangedHold.ItemScaleFor(offHand), OffHandStyleFor(offHand, mob)));
                        UsePalette(null);
                    }
                }
            }
            else if (standing != null)
            {
                var frame = CreatureFrameOf(mob, standing);
                standing.Draw(_shader, frame.Position, frame.State);
                DrawCreatureWeapon(mob, standing, frame);
                // A linked multi-voxel creature: the trail drawn behind it
                if (mob.Body is { } serpent)
                    DrawSerpentBody(_shader, world, mob, serpent);
            }
            else if (mob.Body is { } body)
                // The segments trail the front one's path
                DrawSerpent(_shader, world, mob, body, model!);
            else
                model!.Draw(_shader, feet, mob.Facing,
                    swell * FitToKind(mob, model!.WorldHeight));
        }
        // Reset after the loop so the last creature's hit flash does not carry into whatever is
        // drawn next.
        _shader.SetFloat("uFlash", 0f);
    }

    /// <summary>
    /// The weapon in the creature's main hand, held where its weapon style holds the item
    /// asked for.
    /// </summary>
    private void DrawCreatureWeapon(Mob mob, DesignedMobRig rig, in CreatureFrame frame)
    {
        ItemDefinition? weapon = mob.Outfit?.MainHand;
        if (weapon == null) return;
        // The creature path sets its own wielded scope, because this method can also be called
        // from outside the creature loop.
        using var _ = WeaponRest.Wielded(mob.WeaponIdleSeconds);
        if (ResolveItemModel(weapon) is not { } weaponModel) return;
        CreatureHold.ShooterState state = frame.State;
        Vector3 feet = frame.Position;
        // A designed rig may give no place for the held item; then nothing is drawn, not even the
        // off hand or the arrow.
        if (rig.HeldItemTransform(weaponModel, state,
                CreatureWeaponScale(weapon, mob), CarryStyleFor(weapon, mob.AimShown,
                mob.ReloadProgress > 0f, mob.ThrowProgress > 0f)) is not { } held) return;
        // A hidden main-hand weapon still leaves its transform working, so the off hand and the
        // nocked arrow can still show.
        if (HeldWeaponShown(mob))
        {
            UsePalette(HasForgedShape(weapon) ? null : weapon.Visual);
            weaponModel.DrawWithMatrix(_shader, feet, held);
            UsePalette(null);
        }
        if (mob.OffHand is { } offhand
            && ResolveItemModel(offhand) is { } offModel
            && rig.OffHandItemTransform(offModel, state,
                CreatureWeaponScale(offhand, mob), CarryStyleFor(offhand, false, false, false)) is { } offHeld)
        {
            UsePalette(HasForgedShape(offhand) ? null : offhand.Visual);
            offModel.DrawWithMatrix(_shader, feet, offHeld);
            UsePalette(null);
        }
        if (CarryStyleFor(weapon, mob.AimShown, mob.ReloadProgress > 0f,
                mob.ThrowProgress > 0f) == CharacterRig.HeldStyle.BowAim
            && mob.FireRecoil <= 0.35f
            && rig.HeldItemTransform(_arrowFlight, state, CreatureHold.WeaponSizeFor(mob.Kind.HeightMetres),
                CharacterRig.HeldStyle.ArrowNocked) is { } arrow)
            _arrowFlight.DrawWithMatrix(_shader, feet, arrow);
    }

    /// <summary>Where a seated being's feet rest, lowered from the seat mark to its hips.</summary>
    public Vector3 SeatedFeet(Mob mob, Vector3 mark)
    {
        float scale = PersonRig(mob)?.Scale ?? _player.Scale;
        Vector3 feet = mark;
        // The feet drop by the hip height times the rig scale, plus 0.07 m. For a scale of 1 and a
        // hip at 0.9, the feet land 0.97 m below the mark in voxel units.
        feet.Y = mark.Y - ModelLibrary.HipLeft.Y * scale - WorldScale.ToVoxels(0.07f);
        return feet;
    }

    /// <summary>Where a machine's source block draws, for the seat and pivot markers.</summary>
    public Vector3? MachinePoint(Vehicle machine, Vector3 cell)
    {
        VehicleRig? rig = VehicleRigFor(machine.Machine);
        return rig == null ? null : rig.WorldPoint(cell,
            machine.DrawnPosition, machine.Facing, machine.Pitch, machine.Bank);
    }

    /// <summary>Where a rider's feet stand while it drives, so the body rides the machine.
    /// Lowered to the hips where the body sits on the machine.</summary>
    public Vector3? RiderPerch(Vehicle? riding)
    {
        // No machine, or a machine without a blueprint rig, gives no perch; callers then fall back
        // to their own placement.
        if (riding == null) return null;
        Vehicle machine = riding;
        if (VehicleRigFor(machine.Machine) is not { } rig) return null;
        Vector3 at = machine.SeatWorld(rig);
        if (VehicleBodies.RidePoseFor(machine.Kind) == RidePose.Seated)
        {
            // This always uses the player's scale, whoever the rider is.
            float player = _player.Scale;
            at.Y -= ModelLibrary.HipLeft.Y * player + WorldScale.ToVoxels(0.07f);
        }
        return at;
    }

    /// <summary>The model of a blueprint machine, cached by its id.</summary>
    private VoxelModel MachineModel(VehicleBlueprint machine)
    {
        // Cached by blueprint id; ForgetVehicle drops this entry so an edited design is built
        // again.
        if (_machineItems.TryGetValue(machine.Id, out VoxelModel? existing)) return existing;
        var (paint, cx, cy, cz, halfY) = MachineRecipe(machine);
        var model = new VoxelModel(_gl, paint, cx, cy, cz, halfY, WorldScale.ToVoxels(1.1f));
        _machineItems[machine.Id] = model;
        return model;
    }

    /// <summary>A blueprint machine's body, wheels and rig, on a canvas of the chunks it spans.</summary>
    internal static (Action<MicroCanvas> Paint, int ChunksX, int ChunksY, int ChunksZ, int UnitsTall) MachineRecipe(VehicleBlueprint machine)
    {
        var (lx, ly, lz) = VehicleBodies.Span(machine);
        var (cx, cy, cz, offX, offZ, halfY) = DungeonFeature.PropCanvas(lx, ly, lz);
        return (canvas =>
        {
            var brush = new VehicleBrush(canvas, offX, offZ);
            foreach (var cell in machine.Cells) brush.Set(cell.X, cell.Y, cell.Z, cell.Block);
            foreach (var wheel in machine.Wheels) VehicleBodies.PaintWheel(brush, wheel);
            if (machine.Propeller is { } drive) VehicleBodies.PaintPropeller(brush, drive);
            if (machine.Sail is { } mast) VehicleBodies.PaintSailRig(brush, mast);
            VehicleBodies.PaintLanterns(brush, machine);
        }, cx, cy, cz, halfY);
    }

    /// <summary>The rig that draws a machine, built once per blueprint; null for no blueprint.</summary>
    public VehicleRig? VehicleRigFor(VehicleBlueprint? machine)
    {
        if (machine == null) return null;
        if (_vehicleRigs.TryGetValue(machine.Id, out VehicleRig? existing)) return existing;
        var rig = new VehicleRig(_gl, machine);
        _vehicleRigs[machine.Id] = rig;
        return rig;
    }

    public VehicleRig? VehicleRigFor(VehicleKind kind) => VehicleRigFor(Machines?.ForKind(kind));

    /// <summary>The machine blueprints, looked up by kind.</summary>
    public VehicleDatabase? Machines { get; set; }

    /// <summary>Drops the rig an edited machine was drawn from, so the next draw rebuilds it.</summary>
    public void ForgetVehicle(string designId)
    {
        // Both caches are keyed by design id, and the evicted GPU models are disposed here, since
        // nothing else holds them.
        if (_vehicleRigs.Remove(designId, out VehicleRig? rig)) rig.Dispose();
        if (_machineItems.Remove(designId, out VoxelModel? item)) item.Dispose();
    }

    private void DrawVehicles(VoxelWorld world,
        IReadOnlyList<Vehicle> vehicles, Vector3 eye, float cullRadius)
    {
        foreach (Vehicle vehicle in vehicles)
        {
            // A far-seen vehicle skips the distance cull, so large machines stay visible beyond
            // the usual radius.
            if (!vehicle.FarSeen && !DrawsEntityAt(vehicle.Position, eye, cullRadius)) continue;
            VehicleRig? rig = VehicleRigFor(vehicle.Machine);
            if (rig == null) continue;
            MoveWith(vehicle, vehicle.DrawnPosition);
            UsePalette(null);
            SetLightOverride(world, vehicle.Position + new Vector3(0, WorldScale.ToVoxels(1f), 0f),
                LanternLightOf(vehicle));
            rig.Draw(_shader, vehicle.DrawnPosition, vehicle.Facing,
                vehicle.Roll, vehicle.Whirl, vehicle.Pitch, vehicle.Bank,
                vehicle.Machine.Sail == null ? null : vehicle.SailPose,
                vehicle.Machine.Lanterns.Count > 0 ? vehicle.LanternPoses() : null);
            // Carried lists cargo for every vehicle, and each vehicle draws only the entries that
            // belong to it.
            foreach (var (rider, design, at, scale, spread) in Carried)
            {
                if (!ReferenceEquals(rider, vehicle)) continue;
                VoxelModel? part = PropModel(design, false);
                if (part == null) continue;
                // The tilt is skipped when the machine is level. Bank turns about X and pitch
                // about Z, matching the world-point mapping.
                Matrix4x4 tilt = vehicle.Pitch == 0 && vehicle.Bank == 0 ? Matrix4x4.Identity
                    : Matrix4x4.CreateRotationX(vehicle.Bank) * Matrix4x4.CreateRotationZ(vehicle.Pitch);
                part.DrawWithMatrix(_shader,
                    rig.WorldPoint(at, vehicle.DrawnPosition, vehicle.Facing, vehicle.Pitch, vehicle.Bank),
                    Matrix4x4.CreateTranslation(-part.LocalPivot) * Matrix4x4.CreateScale(scale * part.Scale)
                    * Matrix4x4.CreateRotationY(-spread) * tilt * Matrix4x4.CreateRotationY(-vehicle.Facing));
            }
        }
        // Cleared after every vehicle has drawn, so the list must be refilled each frame; cargo of
        // a culled vehicle is dropped as well.
        Carried.Clear();
    }

    // ------------------------------------------------------------------
    // Dropped items lying on the ground.
    // ------------------------------------------------------------------

    /// <summary>Whether a drop is near enough to the eye to draw.</summary>
    public static bool DrawsGroundLoot(Vector3 drop, Vector3 eye)
        => Vector3.DistanceSquared(drop, eye) <= GroundLootDrawRadius * GroundLootDrawRadius;

    /// <summary>How far round a ground item has turned since it fell.</summary>
    public static float GroundLootSpin(DroppedItem drop) => drop.Age * 1.6f;

    /// <summary>The bob every ground item does as it lies.</summary>
    public static float GroundLootBob(DroppedItem drop) => MathF.Sin(drop.Age * 2.2f) * WorldScale.ToVoxels(0.12f);

    /// <summary>The item held out to be handed over this frame — the item, where it is and
    /// which way it faces. Null when there is none.</summary>
    public (ItemDefinition, Vector3, float)? Handed { get; set; }

    /// <summary>The item held out to be handed over, faced the way it was given. Held like a tool.</summary>
    private void DrawHanded(VoxelWorld world, (ItemDefinition, Vector3, float) handed)
    {
        VoxelModel? model = ResolveItemModel(handed.Item1);
        if (model == null) return;
        SetLightOverride(world, handed.Item2, 0f);
        UsePalette(HasForgedShape(handed.Item1) ? null : handed.Item1.Visual);
        Matrix4x4 pose = model.FitInBox(WorldScale.ToVoxels(ToolScale))
            * Matrix4x4.CreateRotationY(-handed.Item3);
        model.DrawWithMatrix(_shader, handed.Item2, pose);
        UsePalette(null);
    }

    /// <summary>Every drop near enough to see, bobbing and turning where it lies; a machine
    /// lies as a small copy of itself.</summary>
    private void DrawGroundLoot(VoxelWorld world, EntityManager entities, Vector3 eye)
    {
        foreach (DroppedItem drop in entities.Drops)
        {
            if (!DrawsGroundLoot(drop.Position, eye)) continue;
            if (drop.Item.Category == ItemCategory.Vehicle
                && VehicleDatabase.Resolve(drop.Item.Vehicle) is { } blueprint
                && VehicleRigFor(blueprint) is { } rig)
            {
                UsePalette(null);
                SetLightOverride(world, drop.Position, 0f);
                // Hovers at half the bob of ordinary loot (0.06 m against 0.12 m) at the same
                // rate, so the two rise and fall in step.
                float hover = MathF.Sin(drop.Age * 2.2f) * WorldScale.ToVoxels(0.06f);
                rig.DrawSmall(_shader,
                    drop.Position + new Vector3(0f, WorldScale.ToVoxels(AmbientAmount) + hover, 0f),
                    drop.Age * 1.1f, MiniatureScale);
                continue;
            }
            (ItemDefinition item, float turn)[] blades = BladesOf(drop.Item);
            SetLightOverride(world, drop.Position, 0f);
            float bob = GroundLootBob(drop);
            float spin = GroundLootSpin(drop);
            foreach ((ItemDefinition blade, float apart) in blades)
            {
                VoxelModel? model = ResolveItemModel(blade);
                if (model == null) continue;
                UsePalette(HasForgedShape(blade) ? null : blade.Visual);
                // A forged blade is scaled up by ForgedWeaponScaleBoost; other items draw at their
                // own centred scale.
                float boost = blade.Forge == null ? 1f : ForgedWeaponScaleBoost;
                Matrix4x4 pose = model.CentreAndScale(boost) * Matrix4x4.CreateRotationY(spin);
                float lift = WorldScale.ToVoxels(MiniatureScale);
                // The pair offset turns with the spin, so the two halves circle together instead
                // of sliding apart.
                Vector3 spread = Vector3.Transform(
                    new Vector3(0f, 0f, apart * WorldScale.ToVoxels(PairApartMetres)),
                    Matrix4x4.CreateRotationY(spin));
                model.DrawWithMatrix(_shader, drop.Position + new Vector3(0f, lift + bob, 0f) + spread, pose);
            }
        }
    }

    /// <summary>
    /// What there is to draw for one item — usually the item itself, for a matched pair its
    /// right and left halves, each with the side it is set apart to.
    /// </summary>
    internal static (ItemDefinition item, float turn)[] BladesOf(ItemDefinition item)
    {
        DualPair? pair = item.Pair;
        // The right half is set at -1 and the left at +1; callers scale this sign by their own
        // spacing, so it must stay unit-sized.
        return pair == null
            ? [(item, 0f)]
            : [(pair.Right, -1f), (pair.Left, 1f)];
    }

    /// <summary>
    /// Each blade to draw, its half of the pair the item is — the model it is drawn with and
    /// the blade itself, and whether the model is the item's prop design.
    /// </summary>
    private IEnumerable<(VoxelModel model, float turn, ItemDefinition item, bool asset)> CounterBlades(
        ItemDefinition item)
    {
        VoxelModel? drawn = item.Category == ItemCategory.Asset ? FurnitureModel(item) : null;
        foreach ((ItemDefinition blade, float turn) in BladesOf(item))
        {
            // A prop design, when there is one, stands for every half of the pair; the Archetype
            // library is the last fallback before the blade is dropped.
            VoxelModel? model = drawn ?? ResolveItemModel(blade) ?? _weapons.GetValueOrDefault(blade.Archetype);
            // A blade with no model at all yields nothing, so a pair may come out with only one
            // half.
            if (model != null) yield return (model, turn, blade, drawn != null);
        }
    }

    /// <summary>The shape an item takes on a counter, for laying it out.</summary>
    public CounterShape MeasureCounterItem(ItemDefinition item)
        => CounterPose.ShapeOf(CounterBlades(item).Select(b => (b.model, b.turn)),
            CounterPose.Laid(item), CounterPose.StillYaw(item));

    /// <summary>The thing on show — laid on its side for the kinds that have one, spinning about
    /// its middle, set apart where there are two.</summary>
    public void DrawCounterItem(ItemDefinition item, Vector3 at, float spin, float scale,
        Vector2 middle)
    {
        bool laid = CounterPose.Laid(item);
        foreach ((VoxelModel model, float turn, ItemDefinition blade, bool asset) in CounterBlades(item))
        {
            UsePalette(!asset && !HasForgedShape(blade) ? blade.Visual : null);
            model.DrawWithMatrix(_shader, at + CounterPose.Apart(turn, spin, scale),
                CounterPose.Transform(model, laid, spin, scale, middle));
        }
        UsePalette(null);
    }

    /// <summary>A loose heap of a raw or crafted material — a log, rubble, ingots, a hide —
    /// in the material's own block.</summary>
    private VoxelModel MaterialModel(ItemDefinition item)
    {
        // A material name that does not parse falls back to the crate and is never cached.
        if (!Enum.TryParse(item.Material, true, out ForgeMaterial kind)) return _crate;
        if (_materialModels.TryGetValue(kind, out VoxelModel? existing)) return existing;
        // Cached per material kind, so every item of one material shares a single model.
        var model = new VoxelModel(_gl, MaterialRecipe(kind), BedTile, WorldScale.ToVoxels(0.45f));
        _materialModels[kind] = model;
        return model;
    }

    /// <summary>A material's heap: a log, rubble, ingots, a hide, soot or a bolt of cloth.</summary>
    internal static Action<Chunk> MaterialRecipe(ForgeMaterial kind)
    {
        BlockType block = ForgeMaterials.Get(kind).Block;
        return kind switch
        {
            ForgeMaterial.Wood => chunk => ModelLibrary.Log(chunk, block),
            ForgeMaterial.Stone or ForgeMaterial.CopperOre or ForgeMaterial.IronOre
                or ForgeMaterial.AluminumOre => chunk => ModelLibrary.Rubble(chunk, block),
            ForgeMaterial.Copper or ForgeMaterial.Iron or ForgeMaterial.Steel or ForgeMaterial.Brass
                or ForgeMaterial.Skysteel or ForgeMaterial.Aluminum => chunk =>
                ModelLibrary.Ingots(chunk, block),
            ForgeMaterial.Leather or ForgeMaterial.LeatherTan or ForgeMaterial.LeatherDark => chunk =>
                ModelLibrary.Hide(chunk, block),
            ForgeMaterial.Soot => chunk => ModelLibrary.Heap(chunk, block),
            _ => chunk => ModelLibrary.Bolt(chunk, block),
        };
    }

    /// <summary>Draws one item at a point, the way it sits in the inventory's preview box.</summary>
    public void DrawItemPreview(ItemDefinition item, Vector3 at, float spin, float worldSize)
    {
        VoxelModel? asset = item.Category == ItemCategory.Asset ? FurnitureModel(item) : null;
        bool dual = item.Pair != null;
        // The halves of a pair, right and left.
        foreach ((ItemDefinition blade, float apart) in BladesOf(item))
        {
            VoxelModel? model = asset ?? ResolveItemModel(blade);
            if (model == null) continue;
            UsePalette(asset == null && !HasForgedShape(blade) ? blade.Visual : null);
            // Each half of a pair is fitted into a box reduced by the same factor, so two halves
            // fit where one item would.
            Matrix4x4 pose = model.FitInBox(dual ? worldSize * SerpentGlow : worldSize)
                * Matrix4x4.CreateRotationZ(-0.35f) * Matrix4x4.CreateRotationY(spin);
            // The halves sit apart along Z in proportion to the box size, turned with the spin so
            // they stay side by side.
            Vector3 spread = Vector3.Transform(new(0f, 0f, apart * worldSize * AmbientAmount),
                Matrix4x4.CreateRotationY(spin));
            model.DrawWithMatrix(_shader, at + spread, pose);
        }
        UsePalette(null);
    }

    /// <summary>
    /// The prop model of a meat, built from its larder design, or <c>null</c> where the item
    /// has no design or the design is not a meat. The awning colours of the design take the
    /// item's primary and accent materials.
    /// </summary>
    private VoxelModel? MeatModel(ItemDefinition item)
    {
        string? design = Larder.DesignIdFor(item.Id);
        if (design == null) return null;
        if (_meatModels.TryGetValue(design, out VoxelModel? existing)) return existing;
        AssetBlueprint? print = ItemIcon.Pieces?.Find(design);
        // A design that is missing or not a meat is not cached, so it is looked up again on every
        // call.
        if (print == null || !Larder.IsMeatDesign(print)) return null;
        var model = new VoxelModel(_gl, MeatRecipe(print), BedTile, WorldScale.ToVoxels(1f));
        _meatModels[design] = model;
        return model;
    }

    /// <summary>A meat's larder design, its awning colours on the item's primary and accent slots.</summary>
    internal static Action<Chunk> MeatRecipe(AssetBlueprint print) =>
        chunk =>
        {
            foreach (AssetCellData cell in print.Cells)
            {
                // Cells outside the 32-cube canvas are skipped; the unsigned cast also catches
                // negatives, since -1 becomes a huge value and fails the test.
                if ((uint)cell.X >= 32u || (uint)cell.Y >= 32u || (uint)cell.Z >= 32u) continue;
                // The awning reds and creams are remapped to the primary and accent material
                // slots, so the palette recolours them per item.
                BlockType block = cell.Block is BlockType.AwningRed ? BlockType.MatPrimary
                    : cell.Block is BlockType.AwningCream ? BlockType.MatAccent : cell.Block;
                chunk.Raw[Chunk.Index(cell.X, cell.Y, cell.Z)] = block;
            }
        };

    /// <summary>
    /// The model of a placeable item's prop design, loaded from the design shelf, or built
    /// from its recipe where the design is a structure.
    /// </summary>
    private VoxelModel? FurnitureModel(ItemDefinition item)
    {
        string? design = item.Asset;
        // An empty design id is treated the same as none.
        if (design == null || design.Length <= 0) return null;
        if (_furnitureModels.TryGetValue(design, out VoxelModel? existing)) return existing;
        // A structure is built from its recipe, not looked up on the shelf.
        if (design.StartsWith(StructureAssetPrefix, StringComparison.Ordinal))
        {
            VoxelModel? built = StructureModel(design[StructureAssetPrefix.Length..]);
            // A structure whose recipe gives no model is not cached and is tried again on the next
            // call.
            if (built == null) return null;
            _furnitureModels[design] = built;
            return built;
        }
        AssetBlueprint? print = ItemIcon.Pieces?.Find(design);
        if (print == null) return null;
        var model = new VoxelModel(_gl, AssetRecipe(print), BedTile, WorldScale.ToVoxels(4f));
        _furnitureModels[design] = model;
        return model;
    }

    /// <summary>A prop design's cells, as it stands on the shelf.</summary>
    internal static Action<Chunk> AssetRecipe(AssetBlueprint print) =>
        chunk =>
        {
            foreach (AssetCellData cell in print.Cells)
            {
                // Only cells inside the 32-cube canvas are written; casting to unsigned folds the
                // negative check into the same compare.
                if ((uint)cell.X < 32u && (uint)cell.Y < 32u && (uint)cell.Z < 32u)
                    chunk.Raw[Chunk.Index(cell.X, cell.Y, cell.Z)] = cell.Block;
            }
        };

    /// <summary>
    /// The model drawn for an item: tackle, deeds and farm plots have their own, ammunition,
    /// food, machines, coins and materials theirs, a forged weapon or armour is its built
    /// composite; anything else is looked up from the Archetype model library.
    /// </summary>
    private VoxelModel? ResolveItemModel(ItemDefinition item)
    {
        // The pair is resolved to the item actually drawn before any lookup, so every cache below
        // is keyed by the drawn item.
        item = DualPairs.Drawn(item);
        if (TackleModel(item) is { } jointed) return jointed;
        if (DeedModelFor(item) is { } deed) return deed;
        if (FarmModel(item) is { } plot) return plot;
        if (item.Category == ItemCategory.Ammo)
            return item.Ammo == AmmoKind.Arrow ? _ammoArrows : _ammoBullets;
        // A placeable item reaching this point draws as the crate; its prop design is used only
        // where callers ask FurnitureModel first, as the counter and preview paths do.
        if (item.Category == ItemCategory.Asset) return _crate;
        // A food is drawn as its larder design where it has one; the joint model otherwise.
        if (item.Category == ItemCategory.Food) return MeatModel(item) ?? _joint;
        if (item.Category == ItemCategory.Vehicle &&
            VehicleDatabase.Resolve(item.Vehicle) is { } machine)
            return MachineModel(machine);
        // The kind before the material: a coin stores its own shape in Material (copper,
        // silver, gold) but reads as coinage, never as a loose heap of that metal.
        if (Coins.Is(item.Id)) return _coinPile;
        if (item.Category == ItemCategory.Material) return MaterialModel(item);
        if (item.ArmourForge is { } armour)
        {
            // Only the block-popping and burst effects get a separate armour model; any other
            // effect shares the plain model for that blueprint.
            if ((item.VisualEffect & (WeaponEffect.PopBlocks | WeaponEffect.Burst)) !=
                WeaponEffect.None)
            {
                (ArmourBlueprint, WeaponEffect) armourEffectKey = (armour, item.VisualEffect);
                if (!_armourEffectModels.TryGetValue(armourEffectKey, out VoxelModel? armourEffectModel))
                {
                    armourEffectModel = ArmourForgeModelBuilder.BuildItemModel(
                        _gl, armour, item.VisualEffect);
                    armourEffectModel.Shines = true;
                    _armourEffectModels[armourEffectKey] = armourEffectModel;
                }
                return armourEffectModel;
            }
            if (!_armourModels.TryGetValue(armour, out VoxelModel? armourModel))
            {
                armourModel = ArmourForgeModelBuilder.BuildItemModel(_gl, armour);
                armourModel.Shines = true;
                _armourModels[armour] = armourModel;
            }
            return armourModel;
        }
        if (item.Forge is { } forge)
        {
            // Any effect at all gives a forged weapon its own model, cached per blueprint and
            // effect pair, so one blueprint may hold several models.
            if (item.VisualEffect != WeaponEffect.None)
            {
                (ForgeBlueprint, WeaponEffect) forgeEffectKey = (forge, item.VisualEffect);
                if (!_forgeEffectModels.TryGetValue(forgeEffectKey, out VoxelModel? forgeEffectModel))
                {
                    forgeEffectModel = ForgeModelBuilder.BuildModel(_gl, forge, item.VisualEffect);
                    forgeEffectModel.Shines = true;
                    _forgeEffectModels[forgeEffectKey] = forgeEffectModel;
                }
                return forgeEffectModel;
            }
            if (!_forgeModels.TryGetValue(forge, out VoxelModel? forgeModel))
            {
                forgeModel = ForgeModelBuilder.BuildModel(_gl, forge);
                forgeModel.Shines = true;
                _forgeModels[forge] = forgeModel;
            }
            return forgeModel;
        }
        if (item.Category == ItemCategory.Armour) return _armourHeld;
        return _weapons.GetValueOrDefault(item.Archetype);
    }

    /// <summary>
    /// True for the items drawn in a shape of their own — a forged weapon, tool or armour, or a
    /// material heap that is neither a seed nor a coin — so the item's tint is kept off them.
    /// </summary>
    private static bool HasForgedShape(ItemDefinition item)
        => item.Forge != null || item.ArmourForge != null
           || (item.Category == ItemCategory.Material
               && Farm.OfSeed(item) == null && !Coins.Is(item.Id));

    /// <summary>
    /// Whether the player's weapon shows in hand — not while an armour preview is held, and
    /// only while the weapon is not stowed.
    /// </summary>
    public static bool ShowsWeapon(Player player)
        => player.HeldArmourPreview == null && ShownWeapon(player) != null && !player.WeaponStowed;
}
