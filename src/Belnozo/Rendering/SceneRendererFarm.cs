using System.Numerics;
using Belnozo.Animation;
using Belnozo.Core;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using static Belnozo.World.Biomes;
using Belnozo.World.Features;

using Silk.NET.OpenGL;

namespace Belnozo.Rendering;

/// <summary>Draws the world.</summary>
public sealed partial class SceneRenderer : IDisposable
{
    /// <summary>Draws a land edit scene: opaque faces with depth, the rest and the decals without, then the decals again at X-ray opacity.</summary>
    private void DrawEditFaces(LandWorldFrame edit, Camera camera)
    {
        var scene = edit.Scene;
        if (scene.Quads.Count == 0 && scene.Decals.Count == 0) return;
        var view = camera.ViewProjectionScene;
        _landSolids ??= new FxRenderer(_gl, Paths.Shaders, 131072);
        _landDecals ??= new FxRenderer(_gl, Paths.Shaders, 524288);
        _landSolids.Begin();
        _landDecals.Begin();
        foreach (var quad in scene.FacesToDraw())
        {
            // Nearly opaque fills are forced fully opaque and drawn with depth writes; anything
            // below 0.95 goes with the decals, which do not write depth.
            if (quad.Fill.W >= 0.95f)
                _landSolids.Quad(quad.A, quad.B, quad.C, quad.D, quad.Fill with { W = 1f });
            else
                _landDecals.Quad(quad.A, quad.B, quad.C, quad.D, quad.Fill);
        }
        foreach (var decal in scene.Decals)
            _landDecals.Quad(decal.A, decal.B, decal.C, decal.D, decal.Fill);
        // Solids go first so their depth is in place before the translucent faces and decals test
        // against it.
        _landSolids.End(view, solid: true);
        _landDecals.End(view, solid: false);
        var (geometry, stencil) = EditDepthTests(camera.UseReversedZ);
        // The decals are drawn again with the depth and stencil tests set for the camera's depth
        // convention, so they show through the scene at X-ray opacity.
        _landDecals.DrawAgain(stencil, geometry, DecalXRayAlpha);
    }

    /// <summary>The model for a farm item: the sack for a seed, the grown plant for a crop; null for anything else.</summary>
    private VoxelModel FarmModel(ItemDefinition item)
    {
        string id;
        Action<Chunk> paint;
        if (Farm.OfSeed(item) is CropSpec seed)
        {
            id = seed.SeedId;
            paint = FarmItemModels.Sack;
        }
        else if (Farm.OfCrop(item) is CropSpec crop)
        {
            id = crop.CropId;
            paint = crop.Kind switch
            {
                CropKind.Spinach => FarmItemModels.Spinach,
                CropKind.Corn => FarmItemModels.Corn,
                _ => FarmItemModels.Tomato,
            };
        }
        else return null;
        // Models are cached by seed or crop id, so every item sharing an id shares one model.
        if (_farmModels.TryGetValue(id, out var cached)) return cached;
        var model = new VoxelModel(_gl, paint, BedTile, WorldScale.ToVoxels(LootFire));
        _farmModels[id] = model;
        return model;
    }

    /// <summary>The tillage spot's ghost while farming is being viewed, null otherwise. Set before Draw.</summary>
    internal FarmAim? FarmGhost { get; set; }

    /// <summary>Draws the aimed spot's sprout as a translucent ghost through the prop pass, green where it fits and red where it does not.</summary>
    internal void DrawFarmGhost(VoxelWorld world, Camera camera, float cullRadius)
    {
        if (FarmGhost is not { } aim) return;
        UsePalette(null);
        _shader.SetMatrix("uModel", Matrix4x4.Identity);
        _farmGhostProp.Clear();
        // Growth stage 2 is always shown, offset by half a block to the cell's centre and one
        // block up to stand on its top.
        _farmGhostProp.Add((CropArt.PropId(aim.Kind, 2), new Vector3(aim.X + 0.5f, aim.Y + 1f, aim.Z + 0.5f), false, FarmKeeper.TurnOf(aim.X, aim.Z)));
        _gl.Enable(EnableCap.Blend);
        // Alpha is kept separate from the colour blend, so the ghost does not change the
        // framebuffer's alpha.
        _gl.BlendFuncSeparate(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha, BlendingFactor.Zero, BlendingFactor.One);
        _shader.SetFloat("uAlpha", 0.6f);
        _shader.SetVector3("uFlashColour", aim.Fits ? FarmGhostGreen : FarmGhostRed);
        _shader.SetFloat("uFlash", FarmGhostWash);
        DrawProps(world, _farmGhostProp, camera.Position, cullRadius);
        // Restores the flash, alpha and light override after the ghost, so props drawn later are
        // not tinted or faded.
        _shader.SetFloat("uFlash", 0f);
        _shader.SetVector3("uFlashColour", FarmGhostRed);
        _shader.SetFloat("uAlpha", 1f);
        _gl.Disable(EnableCap.Blend);
        _shader.SetVector2("uLightOverride", new Vector2(-1f, -1f));
    }

    /// <summary>The farm beds the hoe has raised, planned ground for as long as they stand. Set before Draw.</summary>
    internal IReadOnlyList<FarmPlotFeature> FarmBeds { get; set; }

    /// <summary>Draws each bed in tiles near the eye; missing or stale tiles are prepared on a worker, a few per frame.</summary>
    internal void DrawFarmBeds(VoxelWorld world, Camera camera)
    {
        // Counts frames for the 30-frame recheck below; each tile stores the frame it was last
        // checked on.
        _bedFrame++;
        _bedSeen.Clear();
        var eye = camera.Position;
        // Which chunk light override a model reads is whatever it last drew with; we want its own, not the prop pass's.
        _shader.SetVector2("uLightOverride", new Vector2(-1f, -1f));
        // At most two finished jobs become GPU models per frame and at most two new reads start,
        // spreading the cost over frames.
        const int MaxBuilt = 2, MaxCapture = 2;
        var built = 0;
        // Jobs already running count against MaxCapture, so at most two worker reads are in flight
        // across frames, not two per frame.
        var captured = _bedJobs.Values.Count(j => !j.Job.IsCompleted);
        foreach (var plot in FarmBeds ?? [])
        {
            var outline = plot.Bounds;
            var tx0 = Math.Max(outline.MinX, (int)MathF.Floor(eye.X - BedReach));
            var tx1 = Math.Min(outline.MaxX, (int)MathF.Ceiling(eye.X + BedReach));
            var tz0 = Math.Max(outline.MinZ, (int)MathF.Floor(eye.Z - BedReach));
            var tz1 = Math.Min(outline.MaxZ, (int)MathF.Ceiling(eye.Z + BedReach));
            // Clipping the plot to a square of BedReach around the eye leaves an empty range when
            // the plot lies wholly outside it.
            if (tx0 > tx1 || tz0 > tz1) continue; // Out of reach this frame.
            for (var tz = BuildingDetail.FloorDiv(tz0, BedTile); tz <= BuildingDetail.FloorDiv(tz1, BedTile); tz++)
            for (var tx = BuildingDetail.FloorDiv(tx0, BedTile); tx <= BuildingDetail.FloorDiv(tx1, BedTile); tx++)
            {
                var key = (outline, tx, tz);
                _bedSeen.Add(key);
                _bedTiles.TryGetValue(key, out var shown);
                // Every 30 frames, check whether the ground a shown tile read has changed.
                var cast = shown != null && _bedFrame - shown.CheckedOnFrame >= 30 && Moved(world, shown.Ground);
                // The check frame is reset whether or not the ground moved, so a changed tile is
                // not rechecked before the next 30 frames.
                if (shown != null && _bedFrame - shown.CheckedOnFrame >= 30) shown.CheckedOnFrame = _bedFrame;
                if (_bedJobs.TryGetValue(key, out var job))
                {
                    if (job.Job.IsCompleted && built < MaxBuilt)
                    {
                        // A finished job waits in _bedJobs until a frame has building budget; it
                        // is removed only when it is turned into a tile.
                        _bedJobs.Remove(key);
                        var next = new BedTileEntry { Ground = job.Sources, CheckedOnFrame = _bedFrame };
                        // A successful null result means the tile has no bed cells; the entry is
                        // still stored so it is not captured again until its ground moves.
                        if (job.Job.IsCompletedSuccessfully && job.Job.Result is { } prep) { next.Model = new BuildingDetailModel(_gl, prep); built++; }
                        else if (!job.Job.IsCompletedSuccessfully) Console.WriteLine("A farm bed could not be made: " + job.Job.Exception?.GetBaseException().Message);
                        // The old model stays drawn until its replacement is ready, so a rebuild
                        // never leaves a gap.
                        shown?.Dispose();
                        shown = next;
                        _bedTiles[key] = next;
                    }
                }
                else if ((shown == null || cast) && captured < MaxCapture)
                {
                    // The stamps are taken on this thread before the worker reads the cells, so a
                    // change during the read shows up as a stamp mismatch on a later check.
                    var ground = GroundStamps(world, tx, tz, (int)eye.Y);
                    // Copies into locals so the lambda does not capture the loop variables.
                    var target = plot;
                    // Inclusive bounds: tile tx covers tx*BedTile through tx*BedTile+BedTile-1;
                    // with a BedTile of 16, tile -1 covers -16..-1.
                    var tile = new RectI(tx * BedTile, tz * BedTile, tx * BedTile + BedTile - 1, tz * BedTile + BedTile - 1);
                    var eyeY = (int)eye.Y;
                    // The tile's cells are read on a worker; its model is built here once they are ready.
                    _bedJobs[key] = (Task.Run(() => PrepareBedTile(world, target, tile, eyeY)), ground);
                    captured++;
                }
                if (shown != null) shown.Model?.Draw(_shader);
            }
        }
        // Pruning is skipped when every stored tile was seen and no job is pending, which avoids
        // allocating the key lists on steady frames.
        if (_bedTiles.Count != _bedSeen.Count || _bedJobs.Count > 0)
        {
            foreach (var key in _bedTiles.Keys.Where(k => !_bedSeen.Contains(k)).ToList()) { _bedTiles[key].Dispose(); _bedTiles.Remove(key); }
            // Dropped jobs are not awaited; their result is ignored when they finish.
            foreach (var key in _bedJobs.Keys.Where(k => !_bedSeen.Contains(k)).ToList()) _bedJobs.Remove(key);
        }
    }

    /// <summary>The light stamp of every chunk a bed tile's ridge can reach, one per layer it crosses, bottom first.</summary>
    private static (ChunkPos pos, int stamp)[] GroundStamps(VoxelWorld world, int tx, int tz, int eyeY)
    {
        // Integer division truncates toward zero, so an eye below BedRise gives 0 rather than a
        // negative layer; layers are clamped to 0..15.
        var low = Math.Max(0, (eyeY - BedRise) / BedTile);
        var high = Math.Min(15, (eyeY + BedRise) / BedTile);
        // An eye above the world's top layer reaches no layer at all: no stamps, not a negative count.
        var ground = new (ChunkPos pos, int stamp)[Math.Max(0, high - low + 1)];
        for (var cy = low; cy <= high; cy++)
        {
            // The tile coordinates double as the chunk coordinates, so this holds only while bed
            // tiles are chunk-sized.
            var pos = new ChunkPos(tx, cy, tz);
            ground[cy - low] = (pos, world.LightStamp(pos));
        }
        return ground;
    }

    /// <summary>Whether any chunk a bed tile read has a different light stamp now.</summary>
    private static bool Moved(VoxelWorld world, (ChunkPos pos, int stamp)[] ground)
    {
        foreach (var (pos, stamp) in ground)
            if (world.LightStamp(pos) != stamp) return true;
        return false;
    }

    /// <summary>The prepared model data for one bed tile, off whatever world is asked (safe on a worker). Null: no bed in the tile.</summary>
    internal static BuildingDetailModel.Prepared PrepareBedTile(VoxelWorld world, FarmPlotFeature plot, RectI tile, int eyeY)
    {
        var cells = BedCells(world, plot, tile, eyeY);
        return cells.Count == 0 ? null : BuildingDetailModel.Prepare(world, cells);
    }

    /// <summary>The bed voxels of a tile: a bed column over each bare dirt surface inside the plot.</summary>
    internal static Dictionary<(int wx, int wy, int wz), BlockType> BedCells(IVoxelSource world, FarmPlotFeature plot, RectI tile, int eyeY)
    {
        var cells = new Dictionary<(int, int, int), BlockType>();
        var spine = new List<(int vx, int vy, int vz)>();
        var alongX = plot.RowsAlongX;
        var edge = FarmBed.EdgeOf(plot);
        // Only ground within BedRise of the eye is searched.
        var surfaceMax = Math.Min(510, eyeY + BedRise);
        // The search floor is 1, so y = 0 is never taken as a surface.
        var surfaceMin = Math.Max(1, eyeY - BedRise);
        for (var z = tile.MinZ; z <= tile.MaxZ; z++)
        for (var x = tile.MinX; x <= tile.MaxX; x++)
        {
            if (!plot.Contains(x, z)) continue;
            int? top = null;
            // Scans from the top down and takes the first solid block, so only the highest surface
            // in range can become a bed.
            for (var y = surfaceMax; y >= surfaceMin; y--)
            {
                var block = world.GetBlock(x, y, z);
                if (!Blocks.IsSolid(block)) continue;                                    // Open: give way.
                if (block != BlockType.Dirt || Blocks.IsSolid(world.GetBlock(x, y + 1, z))) break; // Wall or tree: this column is not our field.
                top = y;                                                              // Bare dirt at our level: planted.
                break;
            }
            if (top is not { } shelf) continue;
            spine.Clear();
            FarmBed.Column(x, z, shelf, alongX, edge, spine);
            // Overlapping column voxels overwrite rather than duplicate, since the dictionary is
            // keyed by position.
            foreach (var c in spine) cells[c] = BlockType.Dirt;
        }
        return cells;
    }

    /// <summary>Disposes every bed tile and forgets the pending jobs.</summary>
    internal void ForgetFarmBeds()
    {
        foreach (var shown in _bedTiles.Values) shown.Dispose();
        _bedTiles.Clear();
        _bedJobs.Clear();
    }

    /// <summary>The fishing state the rod and catch draws read.</summary>
    public FishingSight Fishing { get; set; }

    /// <summary>The held rod's tip as last drawn, null when no rod was drawn.</summary>
    public Vector3? RodTip { get; private set; }

    /// <summary>A remote player's line tip, null when none is known.</summary>
    public Vector3? RemoteRodTip(int netId) => _remoteRodTips.TryGetValue(netId, out var tip) ? tip : null;
    /// <summary>The carried pole, built once on first draw.</summary>
    private VoxelModel PoleModel => _pole ??= new VoxelModel(_gl, FishModels.BuildPole, BedTile, WorldScale.ToVoxels(PoleMetres));

    /// <summary>The thrown tin, built once, fitted to its real width.</summary>
    private VoxelModel BaitModel => _baitTin ??= new VoxelModel(_gl, FishModels.BuildBait, BedTile, WorldScale.ToVoxels(0.3f));

    /// <summary>A caught fish's silhouette, shared by every render of that species.</summary>
    public VoxelModel FishModel(FishSpecies fish)
    {
        if (_fishModels.TryGetValue(fish.Id, out var cached)) return cached;
        // The fish length is clamped to 0.35..0.8 metres before scaling, so a tiny or huge species
        // still gets a usable model.
        var model = new VoxelModel(_gl, c => FishModels.Build(c, fish), BedTile, WorldScale.ToVoxels(Math.Clamp(fish.Length, 0.35f, 0.8f)));
        _fishModels[fish.Id] = model;
        return model;
    }

    /// <summary>The model for a fishing item: the pole, the bait tin or a caught fish; null for anything else.</summary>
    private VoxelModel TackleModel(ItemDefinition item)
    {
        if (Tackle.IsPole(item)) return PoleModel;
        // Bait is matched by its ammo kind rather than by id.
        if (item is { Category: ItemCategory.Ammo, Ammo: AmmoKind.Bait }) return BaitModel;
        return FishBook.SpeciesOf(item) is { } fish ? FishModel(fish) : null;
    }

    /// <summary>The rebuilt rig a remote player shows instead of the human one, null unless they are showing the skeleton.</summary>
    private DesignedMobRig SkeletonRigOf(Player player)
        => player.IsSkeleton && _designedRigs.TryGetValue(SceneRenderer.SkeletonDesignId, out var rig) ? rig : null;

    /// <summary>Whether a remote player draws as the skeleton it has become, so nothing else drapes the human body over it.</summary>
    private bool DrawsAsSkeleton(Player player) => SkeletonRigOf(player) != null;

    /// <summary>A skeleton's shooter frame and body centre from a player's state and what it carries.</summary>
    internal static (CreatureHold.ShooterState frame, Vector3 body) SkeletonFrameOf(Player player, bool hasLegs, bool hasArms, MobGrip? grip)
    {
        var body = CharacterState.Of(player);
        var anim = player.Animation.Overlay;
        var look = anim.Active ? anim.Values.ForCreature(hasLegs, hasArms) : default;
        var center = body.Position;
        center.Y += PoseOverlay.BobVoxels(in look, anim.Weight);
        var held = player.Wielded;
        var weapon = held is { Category: ItemCategory.Weapon } ? held : null;
        var frame = new CreatureHold.ShooterState(body.Facing, anim.ScaleMultiplier, player.WalkPhase, player.WalkIntensity,
            player.AimShown, weapon?.Archetype, Guns.IsPistol(weapon), player.AimPitch, player.FireRecoil, player.ThrowProgress,
            look, anim.Active ? anim.Weight : 0f, anim.Replaces, player.IsSwinging, player.SwingProgress, player.SwingStyle, null, player.ReloadProgress, null, 0f,
            player.Cue, player.AimBlend);
        // The swing turn needs both a grip and a held weapon; without them it keeps the frame's
        // default.
        if (grip is { } g && weapon != null) frame.SwingTurn = CreatureHold.SwingTurnOf(frame, g); // The leveled slash turn, from this user's own hand
        return (frame, center);
    }

    /// <summary>Draws a player shown as the skeleton with the skeleton rig; false when the player is not one.</summary>
    private bool DrawSkeletonBody(ShaderProgram shader, Player player)
    {
        if (SkeletonRigOf(player) is not { } rig) return false;
        var (frame, center) = SkeletonFrameOf(player, rig.HasLegs, rig.HasArms, rig.Grip);
        rig.Draw(shader, center, frame);
        return true;
    }
    /// <summary>A player's right and left hand positions: from the skeleton rig's held transforms when shown as one, else from the human rig's arms.</summary>
    private (Vector3 right, Vector3 left) HandsOf(Player player)
    {
        if (SkeletonRigOf(player) is { } rig)
        {
            var (frame, center) = SkeletonFrameOf(player, rig.HasLegs, rig.HasArms, rig.Grip);
            var model = PoleModel;
            // When the rig has no held transform, the right hand falls back to 55% of the rig's
            // height above the centre.
            var right = rig.HeldItemTransform(model, frame) is { } r ? center + Vector3.Transform(model.LocalPivot, r) : center + new Vector3(0, rig.BuiltHeight * 0.55f, 0);
            // A missing off-hand transform puts the left hand on the right.
            var left = rig.OffHandItemTransform(model, frame) is { } l ? center + Vector3.Transform(model.LocalPivot, l) : right;
            return (right, left);
        }
        var state = CharacterState.Of(player);
        var matrices = _player.Matrices(state, player.Equipment, true, null, null);
        return (matrices.Position + Vector3.Transform(ModelLibrary.HandRight, matrices.ArmRight), matrices.Position + Vector3.Transform(ModelLibrary.HandLeft, matrices.ArmLeft));
    }

    private void DrawSkeletonHeld(Player player)
    {
        // The tip is cleared first so that every early return leaves it null.
        RodTip = null;
        if (SkeletonRigOf(player) is not { } rig) return;
        var weapon = ShownWeapon(player);
        if (weapon == null || player.WeaponStowed) return;
        var (frame, center) = SkeletonFrameOf(player, rig.HasLegs, rig.HasArms, rig.Grip);
        if (Tackle.IsPole(weapon))
        {
            if (Fishing is { RodHidden: true }) return;
            var model = PoleModel;
            // Resting, the reel end leads so the thick handle hangs at the wrist (the cast draws the overlay's weapon
            // angle instead); the scale fit already set the actual length.
            var carry = player.Animation.Overlay.WeaponAngle is null ? Matrix4x4.CreateRotationZ(PoleCarryLift, VoxelModel.Pivot) : Matrix4x4.Identity;
            if (rig.HeldItemTransform(model, frame) is not { } pose) return;
            UsePalette(weapon.Visual);
            model.DrawWithMatrix(_shader, center, carry * pose);
            UsePalette(null);
            // The tip goes through the same carry and pose matrices as the model, so the line
            // leaves the drawn end.
            RodTip = center + Vector3.Transform(FishModels.PoleTip, carry * pose);
            return;
        }
        if (FishBook.SpeciesOf(weapon) is { } fish)
        {
            // During a catch scene the catch draw shows the fish.
            if (Fishing?.Scene != null) return;
            var model = FishModel(fish);
            var meal = FishHold.Meal(HandsOf(player).right, frame.Facing, fish.Length);
            UsePalette(weapon.Visual);
            model.DrawWithMatrix(_shader, meal.Centre, model.FitInBox(meal.Length) *
                Matrix4x4.CreateFromQuaternion(meal.Turn));
            UsePalette(null);
            return;
        }
        // Anything else: the drawn item's model, held the way its carry style says.
        var ammoModel = ResolveItemModel(DualPairs.Drawn(weapon));
        if (ammoModel == null) return;
        var ammoStyle = CarryStyleFor(weapon, player.IsAiming, player.IsReloading, player.ThrowProgress > 0f);
        if (rig.HeldItemTransform(ammoModel, frame, RangedHold.ItemScaleFor(weapon), ammoStyle) is not { } pose2) return;
        // Forged shapes carry their own colours, so the item palette is skipped for them.
        UsePalette(HasForgedShape(weapon) ? null : weapon.Visual);
        ammoModel.DrawWithMatrix(_shader, center, pose2);
        UsePalette(null);
    }

    /// <summary>Draws a held pole or fish in the human rig's hand; true when the held item was one of them.</summary>
    private bool DrawTackleInHand(Player player, Vector3 at)
    {
        RodTip = null;
        if (ShownWeapon(player) is not { } weapon) return false;
        if (Tackle.IsPole(weapon))
        {
            // Returns true even when nothing is drawn, so the caller does not fall back to drawing
            // the pole some other way.
            if (Fishing is { RodHidden: true }) return true; // The cast is out: the rod is down and stowed
            var model = PoleModel;
            UsePalette(weapon.Visual);
            // Resting, the reel end leads so the thick handle hangs at the wrist (the cast draws the overlay's weapon
            // angle instead); the scale fit already set the actual length.
            var carry = player.Animation.Overlay.WeaponAngle is null ? Matrix4x4.CreateRotationZ(PoleCarryLift, VoxelModel.Pivot) : Matrix4x4.Identity;
            var pose = carry * _player.HeldItemTransform(model, player, holdingItem: true, 1f, CharacterRig.HeldStyle.Ranged);
            model.DrawWithMatrix(_shader, at, pose);
            RodTip = at + Vector3.Transform(FishModels.PoleTip, pose);
            UsePalette(null);
            return true;
        }
        if (FishBook.SpeciesOf(weapon) is { } fish)
        {
            // The scene renders the same fish wherever it landed; drawing it again here would be a second copy.
            if (Fishing?.Scene != null) return true;
            var model = FishModel(fish);
            // Held in front of the right hand, facing the way the player faces.
            var meal = FishHold.Meal(HandsOf(player).right, CharacterState.Of(player).Facing, fish.Length);
            UsePalette(weapon.Visual);
            model.DrawWithMatrix(_shader, meal.Centre, model.FitInBox(meal.Length) *
                Matrix4x4.CreateFromQuaternion(meal.Turn));
            UsePalette(null);
            return true;
        }
        return false;
    }

    /// <summary>Draws the caught fish during the catch scene, placed from the player's hands by the scene's time.</summary>
    private void DrawCatch(VoxelWorld world, Player player)
    {
        if (Fishing?.Scene is not { FishShown: true } scene) return;
        var fish = scene.Fish;
        var model = FishModel(fish);
        var hands = HandsOf(player);
        // How far the fish's filled voxels stretch upright, relative to their span, for the hold and the launch.
        var low = model.FilledLow;
        var high = model.FilledHigh;
        // The span is kept at least 1 so an empty model does not divide by zero; the ratio is
        // clamped to 0.1..1.
        var span = MathF.Max(1f, model.FilledSpan);
        var stretch = Math.Clamp((high.Y - low.Y) / span, 0.1f, 1f);
        var meal = FishHold.InScene(scene.Seconds, scene.From, hands.right, hands.left, CharacterState.Of(player).Facing, fish.Length, stretch);
        // A collapsed length means the fish is not shown at this moment in the scene.
        if (meal.Length <= 0.01f) return;
        SetLightOverride(world, meal.Centre, 0f);
        UsePalette(FishBook.RawVisual(fish));
        model.DrawWithMatrix(_shader, meal.Centre, model.FitInBox(meal.Length) * Matrix4x4.CreateFromQuaternion(meal.Turn));
        UsePalette(null);
    }
}
