/*
 * Draws a homestead edit in progress and releases the renderer's models. Solid edit pieces are
 * drawn first, then faint pieces as see-through ghosts, with edit props and detail merged into the
 * world's own lists. House and wall ghosts are baked on background tasks into caches keyed by
 * their shape and style, and each kind is uploaded at most once per frame. BeginHomesteadEditFrame
 * resets those upload budgets and trims the caches. Every edit entry point adds its time to
 * _editTicks, which DrawHomesteadEditFx records and then zeroes, so that call closes each frame's
 * measurement.
 */
using System.Diagnostics;
using System.Numerics;
using Belnozo.Core;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;
using Silk.NET.OpenGL;

namespace Belnozo.Rendering;

public sealed partial class SceneRenderer : IDisposable
{
    /// <summary>
    /// Releases each owned model and rig; remote figures are only cleared, not disposed.
    /// </summary>
    public void Dispose()
    {
        _player.Dispose();
        _remoteFigures?.Clear();
        foreach (var rig in _villagerRigs.Values) rig.Dispose();
        foreach (var model in _mobs.Values) model.Dispose();
        foreach (var model in _designedMobs.Values) model.Dispose();
        foreach (var model in _props.Values) model.Dispose();
        foreach (var entry in _buildingDetail.Values) entry.Dispose();
        foreach (var (model, _) in _saleSigns.Values) model.Dispose();
        foreach (var rig in _designedRigs.Values) rig.Dispose();
        foreach (var model in _weapons.Values) model.Dispose();
        foreach (var model in _forgeModels.Values) model.Dispose();
        foreach (var model in _forgeEffectModels.Values) model.Dispose();
        foreach (var model in _armourEffectModels.Values) model.Dispose();
        foreach (var model in _armourModels.Values) model.Dispose();
        _armourHeld.Dispose();
        _smithHammer.Dispose();
        _handSaw.Dispose();
        _draftingPencil.Dispose();
        _fx.Dispose();
    }

    /// The rolled deed a character carries, built once on first use.
    private VoxelModel DeedModel =>
        _deedRoll ??= new VoxelModel(_gl, (Action<Chunk>)DeedModels.Build, BedTile, WorldScale.ToVoxels(0.6f));

    /// <summary>
    /// DeedModel is only read, and so only built, when the item is a land deed; any other item gets
    /// null.
    /// </summary>
    private VoxelModel? DeedModelFor(ItemDefinition item) => LandDeeds.Is(item) ? DeedModel : null;

    /// Draws a held land deed; false when the character shows no deed in hand. Without a swing
    /// angle the roll is tipped up the way a pole is carried.
    private bool DrawDeedInHand(Player player, Vector3 at)
    {
        var item = ShownWeapon(player);
        // Both conditions must hold: the shown item is a deed and the character is showing a
        // weapon at all.
        if (!LandDeeds.Is(item) || !ShowsWeapon(player)) return false;
        var model = DeedModel;
        UsePalette(item.Visual);
        // System.Numerics matrices apply left to right, so the pole tilt turns the roll about its
        // own pivot before the held-item transform places it in the hand.
        var transform = (player.Animation.Overlay.WeaponAngle is null
                            ? Matrix4x4.CreateRotationZ(PoleCarryLift, VoxelModel.Pivot)
                            : Matrix4x4.Identity)
                        * _player.HeldItemTransform(model, player, true, 1f, CharacterRig.HeldStyle.Standard);
        model.DrawWithMatrix(_shader, at, transform);
        // Clears the deed's palette so later draws are not coloured with it.
        UsePalette(null);
        return true;
    }

    /// The homestead edit under way, whose pieces are drawn as ghosts.
    /// <c>null</c> the rest of the time.
    internal LandWorldFrame? HomesteadEdit { get; set; }

    /// <summary>
    /// With no edit, the input list is returned untouched. During an edit, the merge fills the
    /// renderer's reused _editWorldProps and returns it, so the result is overwritten by the next
    /// call.
    /// </summary>
    internal IReadOnlyList<(string Asset, Vector3 At, bool Faint, int Rotation)> EditProps(
        IReadOnlyList<(string Asset, Vector3 At, bool Faint, int Rotation)> props)
    {
        var edit = HomesteadEdit;
        if (edit is null) return props;
        var clock = Stopwatch.GetTimestamp();
        edit.MergeProps(props, _editWorldProps, _editSeenProps);
        _editTicks += Stopwatch.GetTimestamp() - clock;
        return _editWorldProps;
    }

    /// <summary>
    /// Same pattern as EditProps for structure detail: the input passes through without an edit,
    /// otherwise the reused _editWorldDetail is returned.
    /// </summary>
    internal IReadOnlyList<StructureFeature> EditDetail(IReadOnlyList<StructureFeature> detail)
    {
        var edit = HomesteadEdit;
        if (edit is null) return detail;
        var clock = Stopwatch.GetTimestamp();
        edit.MergeDetail(detail, _editWorldDetail, _editSeenDetail);
        _editTicks += Stopwatch.GetTimestamp() - clock;
        return _editWorldDetail;
    }

    /// The edit's solid pieces: the plain props batched, each tinted prop one at a time, the
    /// houses, and each standing wall's ghost.
    internal void DrawHomesteadEdit(VoxelWorld world, Camera camera, float cullRadius)
    {
        var edit = HomesteadEdit;
        if (edit is null) return;
        var clock = Stopwatch.GetTimestamp();
        DrawEditPieces(edit, world, camera, cullRadius);
        _editTicks += Stopwatch.GetTimestamp() - clock;
    }

    /// The depth comparison pair for a normal edit pass and for hidden ghost pieces. Reversed-Z uses
    /// the opposite direction.
    internal static (DepthFunction Normal, DepthFunction HiddenGhost) EditDepthTests(bool reversedZ) =>
        reversedZ
            ? (DepthFunction.Gequal, DepthFunction.Less)
            : (DepthFunction.Less, DepthFunction.Greater);

    private void DrawEditPieces(LandWorldFrame edit, VoxelWorld world, Camera camera, float cullRadius)
    {
        var scene = edit.Scene;
        UsePalette(null);
        // Edit props and walls are positioned by their own draw calls, so the model matrix starts
        // from identity.
        _shader.SetMatrix("uModel", Matrix4x4.Identity);
        // Plain props share one batched DrawProps call. Tinted props go one at a time because
        // their flash strength is a shader uniform set per draw. Faint pieces are left for the
        // ghost pass.
        _editPlainProps.Clear();
        foreach (var prop in scene.Props)
            if (prop.Tint is null && !prop.Faint)
                _editPlainProps.Add((prop.Asset, new Vector3(prop.X, prop.BaseY, prop.Z), false, prop.Rotation));
        if (_editPlainProps.Count > 0) DrawProps(world, _editPlainProps, camera.Position, cullRadius);
        foreach (var prop in scene.Props) if (prop.Tint is not null && !prop.Faint) DrawEditProp(world, camera, cullRadius, prop);
        // Faint houses are skipped here and drawn by DrawHomesteadEditGhosts.
        foreach (var house in scene.Houses) if (!house.Faint) DrawEditHouse(edit, world, house);
        foreach (var wall in scene.Walls)
        {
            // Standing is cleared every frame and set only once a ghost model exists. A wall whose
            // bake is pending, failed or empty, or whose edit has no natural height, reads as not
            // standing.
            wall.Standing = false;
            if (GhostWallFor(wall, edit) is var (ghost, origin, light))
            {
                wall.Standing = true;
                // The light is sampled a few blocks above the wall's top, as recorded when the
                // ghost was uploaded.
                SetLightOverride(world, light, 0);
                ghost.DrawWithMatrix(_shader, origin + new Vector3(WallProud), Matrix4x4.Identity);
            }
        }
        // Both edit passes leave the light override at this value, so the last wall's or house's
        // light does not carry into later draws.
        _shader.SetVector2("uLightOverride", new Vector2(-1f));
    }

    internal void DrawHomesteadEditGhosts(VoxelWorld world, Camera camera, float cullRadius)
    {
        var edit = HomesteadEdit;
        if (edit is null) return;
        var scene = edit.Scene;
        // With nothing faint, no blend or depth state is touched.
        if (!scene.Props.Exists(p => p.Faint) && !scene.Houses.Exists(h => h.Faint)) return;
        var clock = Stopwatch.GetTimestamp();
        UsePalette(null);
        _shader.SetMatrix("uModel", Matrix4x4.Identity);
        // The faint pieces as see-through geometry: first the colour at a lower alpha over what is
        // already there, then a second pass with the hidden depth test and no depth writes - the
        // hidden part, colour at half alpha.
        var depth = EditDepthTests(camera.UseReversedZ);
        var normalDepthTest = depth.Normal; var ghostDepthTest = depth.HiddenGhost;
        // Colour blends by source alpha, while the Zero/One alpha factors keep the framebuffer's
        // stored alpha unchanged.
        _gl.Enable(EnableCap.Blend); _gl.BlendFuncSeparate(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha, BlendingFactor.Zero, BlendingFactor.One);
        for (var pass = 0; pass < 2; pass++)
        {
            var hidden = pass == 1;
            // Pass 0 keeps the depth state it found. Pass 1 draws only what fails the normal test,
            // without writing depth, so the hidden parts show through whatever covers them.
            if (hidden) { _gl.DepthFunc(ghostDepthTest); _gl.DepthMask(false); }
            _shader.SetFloat("uAlpha", hidden ? 0.5f : FaintAlpha);
            foreach (var prop in scene.Props)
                if (prop.Faint) DrawEditProp(world, camera, cullRadius, prop);
            foreach (var house in scene.Houses)
                if (house.Faint) DrawEditHouse(edit, world, house);
        }
        // Restores the normal depth test, depth writes, full alpha and no blending for the draws
        // that follow.
        _shader.SetFloat("uAlpha", 1f); _gl.DepthFunc(normalDepthTest); _gl.DepthMask(true); _gl.Disable(EnableCap.Blend);
        _shader.SetVector2("uLightOverride", new Vector2(-1f));
        _editTicks += Stopwatch.GetTimestamp() - clock;
    }

    private void DrawEditProp(VoxelWorld world, Camera camera, float cullRadius, SceneProp prop)
    {
        // A one-entry reused list lets a single prop go through the same DrawProps path as the
        // batch.
        _editOneProp.Clear();
        _editOneProp.Add((prop.Asset, new Vector3(prop.X, prop.BaseY, prop.Z), false, prop.Rotation));
        // Flash strength is tint.W times ToolScale, clamped to 0.15–0.65. A product of 0.05
        // becomes 0.15 and a product of 2 becomes 0.65.
        if (prop.Tint is { } tint) _shader.SetFloat("uFlash", Math.Clamp(tint.W * ToolScale, 0.15f, 0.65f));
        DrawProps(world, _editOneProp, camera.Position, cullRadius);
        // The flash is reset only when this prop set it, so untinted props never touch the
        // uniform.
        if (prop.Tint is not null) _shader.SetFloat("uFlash", 0f);
    }

    private void DrawEditHouse(LandWorldFrame edit, VoxelWorld world, SceneHouse house)
    {
        var definition = house.Definition;
        // With no style callback, or one that returns null, the house falls back to the plains
        // style.
        var style = edit.StyleAt?.Invoke(house.CentreX, house.CentreZ)
                    ?? BuildStyle.ForBiome(Biome.Plains);
        var model = GhostHouseFor(definition, style, house.Rotation);
        if (model is null) return;
        // The anchor depends on the footprint and the quarter turn; the model is drawn from that
        // corner, not from the centre.
        var (anchorX, anchorZ, _, _) = StructureFeature.Anchor(house.CentreX, house.CentreZ,
            definition.SizeX, definition.SizeZ, house.Rotation);
        var at = new Vector3(anchorX, house.BaseY, anchorZ);
        // A faint house takes a fixed light; a solid one samples the light above its roof.
        if (house.Faint)
            _shader.SetVector2("uLightOverride", new Vector2(1f, 0f));
        else
            SetLightOverride(world, new Vector3(house.CentreX, house.BaseY + definition.SizeY + 3f, house.CentreZ), 0f);
        if (house.Tint is { } tint)
            _shader.SetFloat("uFlash", Math.Clamp(tint.W * ToolScale, 0.15f, 0.65f));
        // The model is scaled by LampSpread, matching the LampSpread factor it was built with in
        // GhostHouseFor.
        model.DrawWithMatrix(_shader, at, Matrix4x4.CreateScale(LampSpread));
        if (house.Tint is not null) _shader.SetFloat("uFlash", 0f);
    }

    /// The prefab a ghost house is baked from, for the style it would be baked under.
    internal static IPrefab GhostPrefab(StructureDefinition definition, BuildStyle style)
        => new AuthoredPrefab(definition, style);

    /// Baked models for a house ghost, keyed by the definition, the style and the quarter turn. At
    /// most two bakes run at once.
    private VoxelModel? GhostHouseFor(
        StructureDefinition definition, BuildStyle style, int rotation)
    {
        // rotation & 3 folds every turn into 0–3, so 1, 5 and -3 all share one cache key.
        var key = (definition, style, rotation & 3);
        if (!_ghostHouses.TryGetValue(key, out var entry))
        {
            // Once two bakes are unfinished, a new house gets no entry at all and returns null, so
            // it is requested again on a later frame.
            if (_ghostHouses.Values.Count(g => g.Job is { IsCompleted: false }) >= 2)
                return null;
            entry = new GhostHouse();
            _ghostHouses[key] = entry;
            var turn = rotation & 3;
            entry.Job = Task.Run(() => BakeHouse(definition, style, GhostPrefab(definition, style), turn));
        }
        // Stamping Seen on every request keeps the entry from being swept while it is still in
        // view.
        entry.Seen = _ghostFrame;
        if (entry.Model is not null) return entry.Model;
        // A failed entry stays cached, so its bake is not retried each frame until the sweep drops
        // it.
        if (entry.Failed || entry.Job is not { IsCompleted: true } job) return null;
        if (!job.IsCompletedSuccessfully)
        {
            entry.Failed = true;
            Console.WriteLine($"A house of {definition.Name} could not be baked for the edit: {job.Exception?.GetBaseException().Message}");
            return null;
        }
        // One upload per frame, so a burst of finished bakes spreads across frames instead of
        // stalling one.
        if (_ghostUploads >= 1) return null;
        _ghostUploads++;
        var baked = job.Result;
        // The height is SizeY times 4 and at least 1; a SizeY of 3 gives 12.
        entry.Tall = Math.Max(1, definition.SizeY * 4);
        entry.Model = new VoxelModel(_gl, baked, entry.Tall, entry.Tall * LampSpread);
        // Dropping the job marks the entry as finished for the sweep in BeginHomesteadEditFrame.
        entry.Job = null;
        return entry.Model;
    }

    /// The per-frame housekeeping before the edit is drawn: the frame count for the stale sweeps,
    /// then the bound - the pieces seen longest ago, past <see cref="GhostHousesKept"/> (a finished
    /// bake drops now; a still-running one waits its turn). Called once per frame.
    internal void BeginHomesteadEditFrame()
    {
        _ghostFrame++;
        // Each frame may upload one house ghost and one wall ghost.
        _ghostUploads = 0;
        // Per-frame budgets for GhostHouseFor and GhostWallFor.
        _wallUploads = 0;
        // At most eight wall ghosts are kept. With 11 cached, the 3 seen longest ago are
        // candidates, but any with a running bake is spared, so the cache can exceed eight for a
        // while.
        if (_ghostWalls.Count > 8)
            foreach (var key in _ghostWalls.OrderBy(p => p.Value.Seen).Take(_ghostWalls.Count - 8)
                         .Select(p => p.Key).ToList())
                if (_ghostWalls[key].Job is not { IsCompleted: false })
                {
                    _ghostWalls[key].Dispose();
                    _ghostWalls.Remove(key);
                }
        // These FX renderers are created lazily, with capacities of 131072 and 524288, and
        // released in ForgetHomesteadEdit.
        _landSolids ??= new FxRenderer(_gl, Belnozo.Core.Paths.Shaders, 131072);
        _landDecals ??= new FxRenderer(_gl, Belnozo.Core.Paths.Shaders, 524288);
        if (_ghostHouses.Count <= GhostHousesKept) return;
        foreach (var key in _ghostHouses.OrderBy(p => p.Value.Seen).Take(_ghostHouses.Count - GhostHousesKept)
                     .Select(p => p.Key).ToList())
            if (_ghostHouses[key].Job is not { IsCompleted: false })
            {
                _ghostHouses[key].Dispose();
                _ghostHouses.Remove(key);
            }
    }

    /// Everything the pass built, released - the cache dies with the session, so a stale entry
    /// can never meet a regenerated styling. Called with the edit leaving.
    internal void ForgetHomesteadEdit()
    {
        // Disposing each entry before clearing frees its GPU model; the caches would otherwise
        // only drop references.
        foreach (var entry in _ghostHouses.Values) entry.Dispose();
        _ghostHouses.Clear();
        foreach (var entry in _ghostWalls.Values) entry.Dispose();
        _ghostWalls.Clear();
        _landSolids?.Dispose();
        _landSolids = null;
        _landDecals?.Dispose();
        _landDecals = null;
    }

    /// One 4-tile quarter's place under a quarter turn.
    internal static (int X, int Z) TurnedQuarter(int turn, int sizeX, int sizeZ, int qx, int qz) =>
        (turn & 3) switch
        {
            1 => (4 * sizeZ - 1 - qz, qx),
            2 => (4 * sizeX - 1 - qx, 4 * sizeZ - 1 - qz),
            3 => (qz, 4 * sizeX - 1 - qx),
            _ => (qx, qz),
        };

    /// The whole-block ghost form of a house, turned to its quarter.
    internal static VoxelModel.Baked BakeHouse(StructureDefinition definition, BuildStyle style,
        IPrefab prefab, int rotation)
    {
        var (sx, sy, sz) = (definition.SizeX, definition.SizeY, definition.SizeZ);
        var turn = rotation & 3;
        // A quarter or three-quarter turn swaps the footprint's X and Z.
        int rotatedX = (rotation & 3) is 1 or 3 ? sz : sx, rotatedZ = (rotation & 3) is 1 or 3 ? sx : sz;
        // Ceiling division of the voxel span (size times 4) by BedTile, with at least one chunk
        // per axis. A span of BedTile + 1 voxels needs 2.
        var hx = Math.Max(1, (rotatedX * 4 + BedTile - 1) / BedTile);
        var hy = Math.Max(1, (sy * 4 + BedTile - 1) / BedTile);
        var hz = Math.Max(1, (rotatedZ * 4 + BedTile - 1) / BedTile);
        // The prefab volume and cell list are built once here and shared by every call of the
        // stamping callback.
        var volume = new VillageBuildingImport.PrefabVolume(prefab);
        var cells = StructureCells.Of(definition);

        return VoxelModel.Bake(canvas => StampHouseGhost(canvas, style, sx, sy, sz, turn, volume, cells),
            hx, hy, hz, true, false, null);
    }

    /// The baked ghost of a wall, cached by its key and path style; one bake in flight and one
    /// upload per frame.
    private (VoxelModel Model, Vector3 Origin, Vector3 Light)? GhostWallFor(SceneWall wall, LandWorldFrame edit)
    {
        // With no natural height or no cells, nothing is cached and no bake is started.
        var natural = edit.NaturalHeight;
        if (natural is null || wall.Cells.Count == 0) return null;
        // The middle cell picks the style and, later, where the ghost's light is sampled.
        var (midX, midZ) = wall.Cells[wall.Cells.Count / 2];
        var style = edit.StyleAt?.Invoke(midX, midZ) ?? BuildStyle.ForBiome(Biome.Plains);
        // Only the path material enters the key (sandstone or anything else), so walls that differ
        // in other style aspects share one model.
        var key = wall.Key + (style.Path == BlockType.Sandstone ? "|sand" : "|stone");
        if (!_ghostWalls.TryGetValue(key, out var entry))
        {
            // Only one wall bake may run at a time.
            if (_ghostWalls.Values.Count(g => g.Job is { IsCompleted: false }) >= 1)
                return null;
            entry = new GhostWall();
            _ghostWalls[key] = entry;
            // These values are copied into locals so the background task's closure holds them
            // rather than the wall itself.
            var cells = wall.Cells;
            var gates = wall.Gates;
            var centreX = wall.CentreX;
            var centreZ = wall.CentreZ;
            var terrain = edit.Terrain;
            entry.Job = Task.Run(() => BakeWall(cells, gates, centreX, centreZ, natural, terrain, style));
        }
        entry.Seen = _ghostFrame;
        if (entry.Model is not null) return (entry.Model, entry.Origin, entry.Light);
        if (entry.Failed || entry.Job is not { IsCompleted: true } job) return null;
        if (!job.IsCompletedSuccessfully)
        {
            entry.Failed = true;
            Console.WriteLine($"A wall could not be baked for the edit: {job.Exception?.GetBaseException().Message}");
            return null;
        }
        var bake = job.Result;
        // A wall with no blocks above ground bakes to null and is marked failed without a log
        // line.
        if (bake is null)
        {
            entry.Failed = true;
            return null;
        }
        if (_wallUploads >= 1) return null;
        _wallUploads++;
        entry.Model = new VoxelModel(_gl, bake.Baked, bake.Tall, bake.Tall);
        entry.Origin = bake.Origin;
        // The light is sampled three blocks above the wall's top, at the middle cell.
        entry.Light = new Vector3(midX, bake.TopY + 3f, midZ);
        entry.Job = null;
        return (entry.Model, entry.Origin, entry.Light);
    }

    /// Every block the wall stamps at or above the natural ground, keyed by world cell.
    internal static Dictionary<(int X, int Y, int Z), BlockType> WallBlocks(
        VillageWallFeature feature, IReadOnlyList<(int X, int Z)> cells, Func<int, int, int> natural)
    {
        var blocks = new Dictionary<(int X, int Y, int Z), BlockType>();
        if (cells.Count == 0) return blocks;
        var lowest = int.MaxValue;
        var highest = int.MinValue;
        foreach (var (x, z) in cells)
        {
            var ground = natural(x, z);
            lowest = Math.Min(lowest, ground);
            highest = Math.Max(highest, ground);
        }
        // The vertical scan runs from one BedTile below the lowest ground (but not below 0) up to
        // 40 above the highest ground.
        var bottom = Math.Max(0, lowest - BedTile);
        var top = highest + 40;
        var bounds = feature.Bounds;
        // The chunk range covers the feature's horizontal bounds. FloorDiv maps negative
        // coordinates to the chunk below, not toward zero.
        for (var cy = bottom / BedTile; cy <= top / BedTile; cy++)
            for (var cz = FloorDiv(bounds.MinZ, BedTile); cz <= FloorDiv(bounds.MaxZ, BedTile); cz++)
                for (var cx = FloorDiv(bounds.MinX, BedTile); cx <= FloorDiv(bounds.MaxX, BedTile); cx++)
                {
                    // Each chunk is stamped fresh and in isolation. Only non-air blocks at or
                    // above the natural ground at their own column are kept.
                    var chunk = new Chunk(new ChunkPos(cx, cy, cz));
                    feature.Stamp(chunk);
                    for (var y = 0; y < BedTile; y++)
                        for (var z = 0; z < BedTile; z++)
                            for (var x = 0; x < BedTile; x++)
                            {
                                var block = chunk.Raw[Chunk.Index(x, y, z)];
                                if (block == BlockType.Air) continue;
                                var wx = chunk.OriginX + x;
                                var wy = chunk.OriginY + y;
                                var wz = chunk.OriginZ + z;
                                if (wy >= natural(wx, wz)) blocks[(wx, wy, wz)] = block;
                            }
                }
        return blocks;
    }

    /// <summary>
    /// Rounds toward negative infinity: FloorDiv(-1, 16) is -1, where C# division gives 0;
    /// FloorDiv(17, 16) is 1.
    /// </summary>
    private static int FloorDiv(int a, int b) => a < 0 ? -((-a + b - 1) / b) : a / b;

    internal static WallBake? BakeWall(
        IReadOnlyList<(int X, int Z)> cells, IReadOnlyList<(int X, int Z)> gates, int centreX, int centreZ,
        Func<int, int, int> natural, ITerrainSampler water, BuildStyle style)
    {
        // Ceiling division by BedTile, at least 1.
        int Chunks(int span) => Math.Max(1, (span + BedTile - 1) / BedTile);
        var feature = new VillageWallFeature(centreX, centreZ, natural, style, cells, gates, false, water, false);
        var blocks = WallBlocks(feature, cells, natural);
        // Null here is treated by GhostWallFor as a failed bake.
        if (blocks.Count == 0) return null;
        var minX = int.MaxValue; var minY = int.MaxValue; var minZ = int.MaxValue;
        var maxX = int.MinValue; var maxY = int.MinValue; var maxZ = int.MinValue;
        foreach (var (x, y, z) in blocks.Keys)
        {
            minX = Math.Min(minX, x); maxX = Math.Max(maxX, x);
            minY = Math.Min(minY, y); maxY = Math.Max(maxY, y);
            minZ = Math.Min(minZ, z); maxZ = Math.Max(maxZ, z);
        }
        // Blocks are shifted so the bounding box's minimum corner sits at the canvas origin; that
        // corner is returned as the draw origin.
        var model = VoxelModel.Bake(canvas =>
        {
            foreach (var ((x, y, z), blockType) in blocks)
                canvas.Set(x - minX, y - minY, z - minZ, blockType);
        }, Chunks(maxX - minX + 1), Chunks(maxY - minY + 1), Chunks(maxZ - minZ + 1), true, false, null);
        // The result carries the model, the minimum corner, the height in blocks, the block count
        // and the top, maxY + 1, which the light position uses.
        return new WallBake(model, new Vector3(minX, minY, minZ), maxY - minY + 1, blocks.Count,
            maxY + 1);
    }

    internal void DrawHomesteadEditFx(Camera camera)
    {
        var edit = HomesteadEdit;
        if (edit is null) return;
        var clock = Stopwatch.GetTimestamp();
        DrawEditFaces(edit, camera);
        _editTicks += Stopwatch.GetTimestamp() - clock;
        // The recent passes' cost in milliseconds; the older half is dropped once it grows too long.
        if (EditPassMs.Count >= 6000) EditPassMs.RemoveRange(0, 3000);
        // Stopwatch ticks are converted to milliseconds: ticks times 1000 divided by
        // Stopwatch.Frequency.
        EditPassMs.Add((float)(_editTicks * 1000.0 / Stopwatch.Frequency));
        // Zeroing here starts the next frame's sum, so each sample covers every edit pass since
        // the previous one.
        _editTicks = 0;
    }
}
