using System.Numerics;
using Belnozo.Animation;
using Belnozo.Core;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Silk.NET.OpenGL;
using static Belnozo.World.WorldScale;

namespace Belnozo.Rendering;

public sealed partial class SceneRenderer : IDisposable
{
    /// <summary>Every projectile in flight except loose rock. A spear that carries a real item flies as that
    /// item's own model; everything else uses the arrow or musket-ball miniature.</summary>
    private void DrawProjectiles(VoxelWorld world, EntityManager entities)
    {
        foreach (var b in entities.Projectiles)
        {
            if (b.Kind == ProjectileKind.Boulder) continue; // loose rock: drawn in DrawLoose
            MoveWith(b, b.Position);
            // Projectiles are posed as freshly wielded, with zero idle time, so no resting sag
            // applies in flight.
            using var held = WeaponRest.Wielded(0f);
            var model = b.Kind == ProjectileKind.Bullet ? _bulletFlight : _arrowFlight;
            float size = b.Kind == ProjectileKind.Spear ? 1.9f : 1f;
            // Only a spear whose item has a built model flies as that item; a spear without one
            // keeps the arrow miniature at 1.9 times size.
            bool pelted = b.Kind == ProjectileKind.Spear && b.Item is not null && ResolveItemModel(b.Item) is not null;
            if (pelted)
            {
                // A thrown spear flies as what it is in the hand, laid along its travel.
                model = ResolveItemModel(b.Item)!;
                // With a known shooter the spear matches the size it had in that creature's hand;
                // otherwise it uses the item's plain held scale.
                size = b.Shooter is { } s ? CreatureWeaponScale(b.Item, s) : RangedHold.ItemScaleFor(b.Item);
                UsePalette(HasForgedShape(b.Item) ? null : b.Item.Visual);
            }
            // Near-zero velocity would make Normalize produce NaN. Such a shot is stood upright
            // instead.
            var axis = b.Velocity.LengthSquared() > 0.001f ? Vector3.Normalize(b.Velocity) : Vector3.UnitY;
            SetLightOverride(world, b.Position, 0f);
            model.DrawWithMatrix(_shader, b.Position, FlyingSpearTransform(model.Frame, size, axis));
            // The palette is restored only when it was changed, so the next projectile starts on
            // the default colours.
            if (pelted) UsePalette(null);
        }
    }

    /// <summary>
    /// Whether the weapon in a mob's main hand is still drawn there: once a spear has been released,
    /// the spear in flight is the only one shown.
    /// </summary>
    internal static bool HeldWeaponShown(Mob mob) =>
        !ShootingPose.SpearReleased(mob.ThrowProgress)
        || mob.Outfit?.MainHand?.Archetype != Archetype.Spear;

    /// <summary>How the off hand reads for `second`. A pistol is aimed only while the mob is aiming
    /// and its main hand holds a pistol too, otherwise it rests at the hip. Anything else in the
    /// off hand keeps its own resting style.</summary>
    internal static CharacterRig.HeldStyle OffHandStyleFor(ItemDefinition second, Mob mob) =>
        !Guns.IsPistol(second) ? CharacterRig.RestStyleFor(second)
        : !mob.Aiming || !Guns.IsPistol(mob.Outfit?.MainHand) ? CharacterRig.HeldStyle.PistolRest
        : CharacterRig.HeldStyle.PistolAim;

    /// <summary>How the main hand is held in the attitude the person is in.</summary>
    internal static CharacterRig.HeldStyle CarryStyleFor(ItemDefinition weapon, bool aiming,
        bool reloading, bool throwing = false)
        => weapon.Archetype == Archetype.Spear && (aiming || throwing) ? CharacterRig.HeldStyle.SpearAim // level, not overhead
        : weapon.Archetype == Archetype.Musket && reloading
            // the proper hold: barrel up, stock on the ground
            ? Guns.IsPistol(weapon) ? CharacterRig.HeldStyle.PistolReload : CharacterRig.HeldStyle.MusketReload
        : aiming && Archetypes.IsRanged(weapon.Archetype)
            ? weapon.Archetype == Archetype.Bow ? CharacterRig.HeldStyle.BowAim
                : Guns.IsPistol(weapon) ? CharacterRig.HeldStyle.PistolAim : CharacterRig.HeldStyle.MusketAim
        : CharacterRig.RestStyleFor(weapon);

    /// <summary>Where the wielded spear's centre is right now in the world.</summary>
    /// <remarks><paramref name="throwProgress"/>, when given, poses the spear as aimed at that point of the throw.</remarks>
    /// <returns>Null when the main hand holds no spear or its model isn't built.</returns>
    public Vector3? SpearCentreWorld(Player player, float? throwProgress = null)
    {
        var weapon = player.Equipment.MainHand;
        if (weapon is null || weapon.Archetype != Archetype.Spear) return null;
        if (ResolveItemModel(weapon) is not { } model) return null;
        var state = CharacterState.Of(player);
        // Forcing full aim blend poses the spear at that throw point even when the player isn't
        // aiming at the moment.
        if (throwProgress is { } at) state = state with { IsAiming = true, ThrowProgress = at, AimBlend = 1f };
        return _player.SpearCentre(model.Frame, state, RangedHold.ItemScaleFor(weapon)) + HeldOrigin(player);
    }

    /// <summary>Where the player's ranged weapon releases its shot, in world space.</summary>
    /// <returns>The muzzle, or null when the main hand holds nothing with a release point or the item's
    /// model isn't built yet.</returns>
    public Vector3? RangedMuzzleWorld(Player player)
    {
        var weapon = player.Equipment.MainHand;
        if (weapon is null || !Archetypes.HasReleasePoint(weapon.Archetype)) return null;
        if (ResolveItemModel(weapon) is not { } model) return null;
        float size = RangedHold.ItemScaleFor(weapon);
        var style = CarryStyleFor(weapon, player.IsAiming, player.IsReloading,
            player.ThrowProgress > 0f);
        // A levelled spear releases from its centre, not a muzzle, so it takes the spear path.
        if (style == CharacterRig.HeldStyle.SpearAim)
            return SpearCentreWorld(player);
        return Vector3.Transform(new Vector3(VoxelModel.Pivot.X, RangedHold.ReleaseUnits(weapon), VoxelModel.Pivot.Z),
            _player.HeldItemTransform(model, player, true, size, style)) + HeldOrigin(player);
    }

    /// <summary>Where a mob's released shot leaves what it is wielding: the off hand when that one fires,
    /// else the main hand on a person rig or a designed creature rig.</summary>
    public Vector3? RangedMuzzleWorld(Mob mob)
    {
        var weapon = mob.Outfit?.MainHand;
        if (weapon is null || !Archetypes.HasReleasePoint(weapon.Archetype)) return null;
        if (ResolveItemModel(weapon) is not { } model) return null;
        var style = CarryStyleFor(weapon, mob.AimShown, mob.ReloadProgress > 0f, mob.ThrowProgress > 0f);
        float release = RangedHold.ReleaseUnits(weapon);
        // The off hand fires only on a person rig, and only when it holds something with a release point.
        if (mob.OffHandFires && mob.OffHand is { } off && Archetypes.HasReleasePoint(off.Archetype)
            && PersonRig(mob) is { } offPerson && ResolveItemModel(off) is { } offModel)
            return Vector3.Transform(new Vector3(VoxelModel.Pivot.X, RangedHold.ReleaseUnits(off), VoxelModel.Pivot.Z),
                    offPerson.OffHandItemTransform(offModel,
                        PersonStateOf(mob), RangedHold.ItemScaleFor(off), OffHandStyleFor(off, mob)))
                + mob.VisualFeet;
        if (PersonRig(mob) is { } person)
        {
            float size = RangedHold.ItemScaleFor(weapon);
            // As with the player, a levelled spear releases from its centre.
            if (style == CharacterRig.HeldStyle.SpearAim) return person.SpearCentre(model.Frame, PersonStateOf(mob), size) + mob.VisualFeet;
            var model_basis = person.HeldItemTransform(model, PersonStateOf(mob), true, size, style);
            return Vector3.Transform(new Vector3(VoxelModel.Pivot.X, release, VoxelModel.Pivot.Z), model_basis) + mob.VisualFeet;
        }
        // A mob with neither a person rig nor a designed rig has no hand to fire from, so there is
        // no muzzle.
        if (MobRig(mob) is not { } rig) return null;
        var frame = CreatureFrameOf(mob, rig);
        return rig.MuzzleWorld(model, frame.State,
            CreatureWeaponScale(weapon, mob), style, release, frame.Position,
            RangedHold.LeavesAtUnits(style, model.WorldHeight, model.Scale));
    }

    /// <summary>A creature's weapon size: the drawn item's own scale times the size its carrier's height calls for.</summary>
    internal static float CreatureWeaponScale(ItemDefinition weapon, Mob mob)
        => RangedHold.ItemScaleFor(DualPairs.Drawn(weapon)) * CreatureHold.WeaponSizeFor(mob.Kind.HeightMetres);

    /// <summary>Every spear in flight or spent, its shaft kept along how it was moving. A stuck one draws sunk into
    /// its target rather than hanging out of it.</summary>
    private void DrawThrownSpears(VoxelWorld world, EntityManager entities)
    {
        foreach (var spear in entities.Spears)
        {
            var model = ResolveItemModel(spear.Item);
            if (model is null) continue;
            UsePalette(HasForgedShape(spear.Item) ? null : spear.Item.Visual); // a forged head shows its metal in form, not colour
            SetLightOverride(world, spear.Position, 0f);
            MoveWith(spear, spear.Position);
            float size = RangedHold.ItemScaleFor(spear.Item);
            // A spear with no recorded direction would make Normalize produce NaN, so it falls
            // back to pointing straight up.
            var axis = spear.Direction.LengthSquared() > 0.001f ? Vector3.Normalize(spear.Direction) : Vector3.UnitY;
            // The sunk length: all but the head, so only the point is left showing. Floored at half so a short
            // stock still leaves something.
            float length = model.WorldHeight * size;
            // Stuck: sink all but about 0.6 m, never less than half. Example: a 2 m spear sinks
            // MathF.Max(1, 1.4) = 1.4 m. A 1 m spear sinks MathF.Max(0.5, 0.4) = 0.5 m. In flight
            // it is always centred, half each way.
            float embed = spear.Stuck ? MathF.Max(length * 0.5f, length - ToVoxels(0.6f)) : length * 0.5f;
            model.DrawWithMatrix(_shader, spear.Position, FlyingSpearTransform(model.Frame, size, axis, embed));
            UsePalette(null);
        }
    }

    /// <summary>Any built entity model drawn at a world position by its own transform.</summary>
    public void DrawLoose(
        VoxelWorld world, VoxelModel model, Vector3 position, Matrix4x4 transform,
        // `null` lights it where it stands; otherwise the light is sampled at the given point.
        Vector3? lightAt = null,
        // The least fire glow to light it with.
        float fire = 0f)
    {
        UsePalette(null);
        SetLightOverride(world, lightAt ?? position, fire);
        model.DrawWithMatrix(_shader, position, transform);
    }

    /// <summary>Switch the emitted-glow table between the blocks' own and a raised one.
    /// `null` restores the blocks' own.</summary>
    public void UseGlow(float[]? table)
    {
        // Null puts back the blocks' own emissive table, so a raised table never outlives the draw
        // that needed it.
        if (table is null) _shader.SetFloatArray("uEmissive", Belnozo.World.Blocks.EmissiveSpan);
        else _shader.SetFloatArray("uEmissive", table);
    }

    /// <summary>Feed the light at one point to the shader: sunlight and torchlight separately, the torchlight
    /// raised to at least `leastFire`.</summary>
    private void SetLightOverride(VoxelWorld world, Vector3 at, float leastFire = 0f)
    {
        var (s, t) = world.SampleLight(at);
        // Fire glow can only raise the torchlight channel. Sunlight passes through unchanged.
        _shader.SetVector2("uLightOverride", new Vector2(s, MathF.Max(t, leastFire)));
    }

    /// <summary>How dark the sky is right now, 0..1, set each frame before the place draws.</summary>
    public float Night { get; set; }

    /// <summary>An extra draw run with the effects renderer and the camera of the pass. Null is nothing extra.</summary>
    public Action<FxRenderer, Camera>? ExtraFx { get; set; }

    /// <summary>How warm to draw a vessel's lantern halo this frame: nothing without a vessel carrying lanterns.</summary>
    private float LanternLightOf(Vehicle? vehicle)
    {
        if (vehicle is null) return 0f;
        // The halo grows with darkness. At Night = 1 it is 0.5, and at midday it is 0.
        return vehicle.Machine.Lanterns.Count > 0 ? 0.5f * Night : 0f;
    }

    private CharacterRig BuildPlayerRig() =>
        CharacterRig.From(_gl, Player.Height, VillagerBodies.PlayerLook());

    /// <summary>Rebuild the player's figure to match his current look.</summary>
    public void RefreshPlayerLook()
    {
        // The old rig is disposed before it is replaced, so its buffers are freed rather than
        // leaked.
        _player.Dispose();
        _player = BuildPlayerRig();
    }

    private CharacterRig VillagerRig(Villager villager)
    {
        // A merchant with a design stands as that design in his own looks, built once per avatar key;
        // otherwise townsfolk by their look, else the stock body for the villager's type.
        if (villager.AvatarKey.Length > 0 && _villagerRigs.TryGetValue(villager.AvatarKey, out var recast)) return recast;
        // A merchant whose design can't be found, or has no cells, falls through to the townsfolk
        // or stock body.
        if (MerchantLooks.TryParse(villager.AvatarKey, out var designId, out var looks)
            && FindDesign?.Invoke(designId) is { Cells.Count: > 0 } design)
        {
            var restyled = MerchantLooks.Restyle(design, looks);
            var rig = RigFor(VillagerBodies.FromCells(villager.AvatarKey, MobDatabase.AvatarCells(restyled),
                                                      Hairstyles.WornBy(restyled)));
            return _villagerRigs[villager.AvatarKey] = rig;
        }
        if (VillagerBodies.IsFolk(villager.AvatarKey))
            return _villagerRigs[villager.AvatarKey] = RigFor(VillagerBodies.Townsfolk(villager.AvatarKey));
        // Stock bodies are cached by type id rather than avatar key, so every villager of one type
        // shares a single rig.
        string key = villager.TypeId;
        return _villagerRigs.TryGetValue(key, out var found) ? found : _villagerRigs[key] = RigFor(VillagerBodies.For(key));
    }

    /// <summary>Build the generated rig for one avatar, at the shared standing height.</summary>
    private CharacterRig RigFor(VillagerBodies.Avatar avatar) =>
        CharacterRig.From(_gl, Villager.Height, avatar);

    /// <summary>Looks up a design by id for merchants drawn in their own guise; without it a merchant
    /// stands on its plain avatar.</summary>
    public Func<string, MobBlueprint?>? FindDesign { get; set; }

    /// <summary>Build (or rebuild) an NPC's own figure from its blueprint, discarding the old figure and
    /// every merchant-look figure built over the same design.</summary>
    public void EnsureNpcRig(MobBlueprint print)
    {
        string key = "npc:" + print.Id;
        // A rebuilt design invalidates the old figure, so it is disposed here before the new one
        // replaces it; leaving it in the map would keep its GPU buffers alive with no owner.
        if (_villagerRigs.Remove(key, out var stale)) stale.Dispose();
        string looks = MerchantLooks.KeysOver(print.Id);
        // Collect the matching keys into a list first: removing from the dictionary while
        // enumerating its live key view would throw.
        foreach (string dressed in _villagerRigs.Keys.Where(k => k.StartsWith(looks, StringComparison.Ordinal)).ToList())
            if (_villagerRigs.Remove(dressed, out var figure)) figure.Dispose();
        // Stale figures are cleared before this early return, so a design emptied of cells never
        // leaves an old build in the cache.
        if (print.Cells.Count == 0) return; // a stock design carries no build
        _villagerRigs[key] = RigFor(VillagerBodies.FromCells(key, MobDatabase.AvatarCells(print),
            Hairstyles.WornBy(print)));
    }

    internal static CharacterState StateOf(Villager villager, CharacterRig rig) => new()
    {
        Feet = DrawnFeet(villager, rig), Yaw = villager.Facing, Lean = villager.Lean,
        WalkPhase = villager.WalkPhase, WalkIntensity = villager.WalkIntensity,
        IsSwinging = villager.SwingProgress > 0f, UseTime = villager.SwingProgress,
        Style = villager.SwingStyle,
        MainHand = villager.Equipment.MainHand?.Archetype,
        Recoil = 0f, // villagers carry no gun
        Pistol = Guns.IsPistol(villager.Equipment.MainHand),
        Bulk = CharacterRig.ChestBulgeOf(villager.Equipment, Villager.Height),
        MechPose = RidePose.Free, MechBank = 0f, MechTurn = 0f,
        Grow = 1f, AimBlend = 1f,
        Repose = villager.Repose, Gesture = villager.Gesture,
    };

    /// <summary>The level a villager's body is drawn from: with a seat, lowered so the hips sit on it when
    /// seated or lying; without one, his own footing.</summary>
    internal static Vector3 DrawnFeet(Villager villager, CharacterRig rig)
    {
        if (villager.Seat is not { } standing) return villager.Feet;
        return villager.Repose switch
        {
            // Puts the rig's hips at the seat's level, with a small nudge further down.
            Repose.Seated => standing with
            {
                Y = standing.Y - ModelLibrary.HipLeft.Y * rig.Scale - ToVoxels(0.07f),
            },
            Repose.Lying => standing with { Y = standing.Y - rig.HipHeight + ToVoxels(0.25f) },
            _ => villager.Feet,
        };
    }

    /// <summary>Whether an entity at <paramref name="position"/> is within the cull radius of the eye.</summary>
    public static bool DrawsEntityAt(Vector3 position, Vector3 eye, float cullRadius) =>
        Vector3.DistanceSquared(position, eye) <= cullRadius * cullRadius;

    private void DrawVillagers(VoxelWorld world, IReadOnlyList<Villager> villagers, Vector3 eye, float cullRadius)
    {
        foreach (var villager in villagers)
        {
            if (!DrawsEntityAt(villager.Feet, eye, cullRadius)) continue;
            MoveWith(villager, villager.Feet);
            using var held = WeaponRest.Wielded(villager.WeaponIdleSeconds);
            UsePalette(null);
            // Light is sampled at mid-height, so a villager standing in a dark floor cell isn't
            // drawn black.
            SetLightOverride(world, villager.Feet + new Vector3(0f, Villager.Height * 0.5f, 0f));
            var rig = VillagerRig(villager);
            var weapon = villager.Equipment.MainHand;
            bool wield = weapon is not null;
            rig.Draw(_shader, StateOf(villager, rig), villager.Equipment, wield);

            // The held item, placed by the rig's hand.
            if (weapon is not null && ResolveItemModel(weapon) is { } model)
            {
                UsePalette(HasForgedShape(weapon) ? null : weapon.Visual); // forged metal owns its colour
                float size = RangedHold.ItemScaleFor(weapon);
                // Villagers always hold weapons in their resting style; they never aim or reload.
                var heldBasis = rig.HeldItemTransform(model, StateOf(villager, rig), wield, size,
                    CharacterRig.RestStyleFor(weapon));
                model.DrawWithMatrix(_shader, villager.Feet, heldBasis);
                UsePalette(null);
            }
        }
    }

    /// <summary>Cast the player, every mob (its own designed rig or model where it has one) and every
    /// villager into the shadow shader's depth pass. The caller has already put the camera at the sun.</summary>
    /// <remarks>No distance cull: a caster behind the camera can still throw a visible shadow.</remarks>
    public void RenderCasters(ShaderProgram shadowShader, Player player, EntityManager entities,
        IReadOnlyList<Villager> villagers, bool drawPlayer, IReadOnlyCollection<Online.RemotePlayer>? remotes = null)
    {
        foreach (var mob in entities.Mobs)
        {
            // Dead or hidden mobs cast no shadow. There is no distance cull here, by design of the
            // pass.
            if (!mob.IsAlive || mob.Unseen) continue;
            using var held = WeaponRest.Wielded(mob.WeaponIdleSeconds);
            if (PersonRig(mob) is { } person) person.Draw(shadowShader, PersonStateOf(mob), mob.Outfit ?? EmptyOutfit, mob.Outfit?.MainHand is not null);
            else if (MobRig(mob) is { } rig)
            {
                DrawCreatureRig(shadowShader, mob, rig);
                if (mob.Body is { } body)
                    DrawSerpentBody(shadowShader, null, mob, body);
            }
            else if (MobModel(mob) is { } model)
            {
                if (mob.Body is { } body)
                    DrawSerpent(shadowShader, null, mob, body, model);
                else model.Draw(shadowShader, mob.VisualFeet, mob.Facing, mob.VisualScale * FitToKind(mob, model.WorldHeight));
            }
        }
        foreach (var villager in villagers)
        {
            using var held = WeaponRest.Wielded(villager.WeaponIdleSeconds);
            var rig = VillagerRig(villager);
            rig.Draw(shadowShader, StateOf(villager, rig), villager.Equipment, villager.Equipment.MainHand is not null);
        }
        if (remotes is not null) DrawRemoteCasters(shadowShader, remotes);
        // A player underground casts nothing, since the sun camera would otherwise draw him
        // through the terrain.
        if (drawPlayer && !player.Underground)
        {
            using var held = WeaponRest.Wielded(player.WeaponIdleSeconds);
            // The skeleton body is tried first; the plain rig is drawn only when it reports
            // nothing drawn.
            if (!DrawSkeletonBody(shadowShader, player)) _player.Draw(shadowShader, player, ShowsWeapon(player) && !Shields.IsShield(ShownWeapon(player)));
        }
    }

    /// <summary>Which model a mob stands on: its design's own build where it has one, else its species model.</summary>
    private VoxelModel? MobModel(Mob mob) =>
        mob.Kind.DesignId.Length > 0 && _designedMobs.TryGetValue(mob.Kind.DesignId, out var made) ? made
        : _mobs.TryGetValue(mob.Kind.Species, out var model) ? model : null;

    /// <summary>Draw a creature off its own parts, at the animated frame it is in.</summary>
    private void DrawCreatureRig(ShaderProgram shader, Mob mob, DesignedMobRig rig)
    {
        var frame = CreatureFrameOf(mob, rig);
        rig.Draw(shader, frame.Position, frame.State);
    }

    /// <summary>The scale that brings a build of <paramref name="builtHeightVoxels"/> to the mob's declared height.
    /// A build without a measured height, or a mob without a height, is left at its own size.</summary>
    internal static float FitToKind(Mob mob, float builtHeightVoxels)
        => builtHeightVoxels > 0.01f && mob.Height > 0.01f ? mob.Height / builtHeightVoxels : 1f;

    /// <summary>A designed creature's animation frame: the overlay folded for its limbs, its built height and
    /// grip, and the weapon it draws.</summary>
    private CreatureFrame CreatureFrameOf(Mob mob, DesignedMobRig rig)
    {
        var overlay = mob.Animation.Overlay;
        // Without an active overlay a zeroed overlay is used, so limbs take no fold at all.
        var folded = overlay.Active ? overlay.Values.ForCreature(rig.HasLegs, rig.HasArms) : default(CreatureOverlay);
        var frame = CreatureFrameOf(mob, in folded, rig.BuiltHeight, rig.Grip);
        // The drawn weapon is set after the static builder, which has no access to models, fills
        // the rest.
        frame.State = frame.State with { Weapon = DrawnWeaponOf(mob) };
        return frame;
    }

    /// <summary>The spear or firearm a creature draws as a model, or null when it holds none or the model isn't built.</summary>
    private CreatureHold.DrawnWeapon? DrawnWeaponOf(Mob mob)
    {
        var weapon = mob.Outfit?.MainHand;
        // Only spears, bows and muskets are drawn as models in a creature's hand; other items
        // return null here.
        if (weapon is not { Archetype: Archetype.Spear or Archetype.Bow or Archetype.Musket }
            || ResolveItemModel(weapon) is not { } model) return null;
        return new CreatureHold.DrawnWeapon(model.WorldHeight, model.LocalPivot, model.Scale,
            CreatureWeaponScale(weapon, mob), RangedHold.ReleaseUnits(weapon),
            CreatureHold.WeaponSizeFor(mob.Kind.HeightMetres));
    }

    /// <summary>A mob's frame with no fold on its limbs, at its own size and with no grip.</summary>
    internal static CreatureFrame CreatureFrameOf(Mob mob) => CreatureFrameOf(mob, default(CreatureOverlay));

    /// <summary>Whichever body a mob is made of, as one animation frame, lifted by the overlay's bob.</summary>
    internal static CreatureFrame CreatureFrameOf(Mob mob, in CreatureOverlay folded,
        float builtHeightVoxels = 0f, MobGrip? grip = null)
    {
        var overlay = mob.Animation.Overlay;
        var worldPosition = mob.VisualFeet;
        // The bob lifts only the drawn position; the mob's own feet stay put.
        worldPosition.Y += PoseOverlay.BobVoxels(folded, overlay.Weight);
        var weapon = mob.Outfit?.MainHand;
        var state = new CreatureHold.ShooterState(
            Facing: mob.VisualFacing + overlay.SpinRadians, Scale: mob.VisualScale * FitToKind(mob, builtHeightVoxels) * WindupSwell(mob) * overlay.ScaleMultiplier,
            WalkPhase: mob.WalkPhase, WalkIntensity: mob.WalkIntensity,
            Aiming: mob.AimShown, Held: weapon?.Archetype, Pistol: Guns.IsPistol(weapon), AimPitch: mob.AimPitch,
            FireRecoil: mob.FireRecoil, ThrowProgress: mob.ThrowProgress,
            Clip: folded, ClipWeight: overlay.Active ? overlay.Weight : 0f, ClipReplaces: overlay.Replaces,
            Swinging: mob.IsBlowing, SwingProgress: mob.BlowProgress, SwingStyle: mob.SwingStyle,
            OffHand: mob.OffHand?.Archetype, ReloadProgress: mob.ReloadProgress,
            null, 0f, mob.BlowCue, mob.AimBlend, mob.Brawls ? mob.Kind.Fists : 0,
            CreatureHold.AllFoursShare(mob.Kind.AllFours, mob.WalkIntensity, mob.IsBlowing, mob.AimShown,
                overlay.Active && overlay.Replaces ? overlay.Weight : 0f));
        // A build with a grip turns its swing to where the weapon sits.
        if (grip is { } weaponAt)
            state = state with { SwingTurn = CreatureHold.SwingTurnOf(state, weaponAt) };
        return new CreatureFrame(state, worldPosition);
    }

    /// <summary>One body's animation frame.</summary>
    /// <param name="State">The shooter state for the limb clock and the hold.</param>
    /// <param name="Position">Where the feet stand.</param>
    public record struct CreatureFrame(CreatureHold.ShooterState State, Vector3 Position);

    /// <summary>The swell of a telegraphing brute: it grows toward the strike, showing when it lands.</summary>
    internal static float WindupSwell(Mob mob) =>
        mob.State != MobState.Windup ? 1f
        : 1f + MiniatureScale * MathF.Sin(Math.Clamp(mob.WindupProgress / MathF.Max(0.01f, mob.WindupDuration), 0f, 1f) * MathF.PI);

    /// <summary>One ray of a burst: a thin tapering quad from a point along a horizontal angle.</summary>
    private void Spoke(Vector3 from, float angle, float length, Vector4 colour,
        float halfWidth = -1f, float tipScale = 0.3f)
    {
        var dir = new Vector3(MathF.Cos(angle), 0f, MathF.Sin(angle));
        // The side vector is the direction rotated a quarter turn in the horizontal plane, giving
        // the quad its width.
        var side = new Vector3(-dir.Z, 0f, dir.X);
        float w = halfWidth > 0f ? halfWidth : ToVoxels(0.08f);
        var tip = from + dir * length;
        // The tip narrows to tipScale of the base width; at the default 0.3, a 0.08 m half-width
        // becomes 0.024 m.
        _fx.Quad(from - side * w, from + side * w, tip + side * w * tipScale, tip - side * w * tipScale, colour);
    }

    /// <summary>A mob's designed rig, or null for a mob without a design or whose design has no rig.</summary>
    private DesignedMobRig? MobRig(Mob mob) =>
        mob.Kind.DesignId.Length > 0 && _designedRigs.TryGetValue(mob.Kind.DesignId, out var built) ? built : null;

    /// <summary>Which person rig a mob stands on, if any: a summoned ally on the player's figure, a townsfolk
    /// NPC on its look (built on first use), or a designed NPC on its own figure. Null for anything else.</summary>
    private CharacterRig? PersonRig(Mob mob)
    {
        // Only an undesigned summoned ally wearing an outfit borrows the player's figure.
        if (mob.Summoned && mob.Ally && mob.Outfit is not null && mob.Kind.DesignId.Length == 0)
            return _player;
        if (mob.Kind.IsNpc && VillagerBodies.IsFolk(mob.FolkLook))
            return _villagerRigs.TryGetValue(mob.FolkLook, out var folk) ? folk
                : _villagerRigs[mob.FolkLook] = RigFor(VillagerBodies.Townsfolk(mob.FolkLook));
        // A designed NPC with no rig built yet by EnsureNpcRig gets null and falls back to other
        // drawing.
        return mob.Kind.IsNpc && mob.Kind.DesignId.Length > 0
               && _villagerRigs.TryGetValue("npc:" + mob.Kind.DesignId, out var resident) ? resident : null;
    }

    /// <summary>The character state for drawing a mob on a person rig.</summary>
    internal static CharacterState PersonStateForChecks(Mob mob) => PersonStateOf(mob);

    private static CharacterState PersonStateOf(Mob mob)
    {
        var weapon = mob.Outfit?.MainHand;
        var state = new CharacterState
        {
            Feet = mob.VisualFeet, Yaw = mob.VisualFacing + mob.Animation.Overlay.SpinRadians,
            IsSwinging = mob.IsBlowing, UseTime = mob.BlowProgress, // a mob's blow plays on the swing clock
            WalkPhase = mob.WalkPhase, WalkIntensity = mob.WalkIntensity,
            Style = mob.SwingStyle,
            SprintBlend = mob.SprintBlend,
            IsAiming = mob.AimShown, MainHand = weapon?.Archetype,
            Recoil = mob.FireRecoil, ReloadTime = mob.ReloadProgress, ThrowProgress = mob.ThrowProgress,
            Pistol = Guns.IsPistol(weapon),
            Bulk = mob.Outfit is null ? 0f : CharacterRig.ChestBulgeOf(mob.Outfit, Villager.Height), // the pack they carry, whoever wears it
            AimPitch = mob.AimPitch,
            MechPose = mob.Seated ? RidePose.Seated : RidePose.Free,
            AnimationOverlay = mob.Animation.Overlay,
            Sidestep = mob.Sidestep,
            SidestepAmount = 0f,
            Grow = PersonGrow(mob),
            // A mob holding a pistol in each hand draws both.
            DualPistols = Guns.IsPistol(mob.Outfit?.MainHand) && Guns.IsPistol(mob.OffHand),
            OffFireRecoil = mob.OffFireRecoil,
            Sheath = Sheaths.SlotFor(weapon),
            BlowCue = mob.BlowCue,
            DualSwing = mob.OffHand is not null && weapon is not null
                        && SwingSets.Dual(SwingSets.Of(weapon, mob.OffHand)),
            AimBlend = mob.AimBlend,
        };
        return state;
    }
}
