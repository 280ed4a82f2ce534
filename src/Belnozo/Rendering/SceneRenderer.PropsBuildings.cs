using System.Collections.Concurrent;
using System.Numerics;
using System.Runtime.CompilerServices;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;
using Silk.NET.OpenGL;

namespace Belnozo.Rendering;

public sealed partial class SceneRenderer : IDisposable
{
    /// NPCs are scaled by their height against a 1.8 m person, never below a quarter; everyone else is drawn as is.
    internal static float PersonGrow(Mob mob) => mob.Kind.IsNpc ? MathF.Max(0.25f, mob.Kind.HeightMetres / 1.8f) : 1f;

    /// <summary>The model for a prop by asset id: a row of spikes, crop art, or a building design's
    /// cells. Built on a background task so a design appearing in the world never stalls the
    /// frame; null until it is ready.</summary>
    private VoxelModel? PropModel(string assetId, bool open)
    {
        var key = (assetId, open);
        if (_props.TryGetValue(key, out var model)) return model;
        if (_propJobs.TryGetValue(key, out var job))
        {
            if (!job.IsCompleted) return null;
            // The budget is checked before the failure branch, so a failed job is only reported
            // and left in place on a frame with budget to spare; it stays in _propJobs and keeps
            // returning null without being rebuilt.
            if (_propUploadBudget <= 0) return null; // uploads keep the frame; the rest wait a step
            if (!job.IsCompletedSuccessfully)
            {
                // _propsFailed.Add returns false for a key already logged, so each failing prop is
                // reported once however many frames ask for it.
                if (job.Exception is { } err && _propsFailed.Add(key))
                    Console.WriteLine($"Prop {assetId} could not be built: {err.GetBaseException().Message}");
                return null;
            }
            // The job leaves the pending table only once its model is about to be stored, so a key
            // is never in both _propJobs and _props.
            _propJobs.Remove(key);
            _propUploadBudget--;
            var (bakedCells, bakedTall) = job.Result;
            model = new VoxelModel(_gl, bakedCells, bakedTall, bakedTall * LampSpread);
            return _props[key] = model;
        }
        List<AssetCellData>? source;
        if (assetId.StartsWith("__prop_spikes", StringComparison.Ordinal))
        {
            // An optional ":n" suffix sets how many tiles the row of spikes runs.
            var tileLen = assetId.IndexOf(':');
            // "__prop_spikes:3" gives a three-tile row; a missing, unparsable or non-positive
            // count gives one tile.
            source = SpikeCells(tileLen >= 0 && int.TryParse(assetId[(tileLen + 1)..], out var units) ? Math.Max(1, units) : 1);
        }
        else if (CropArt.CellsFor(assetId) is { } cropCells) source = cropCells;
        else
        {
            var design = BuildingDesign.ResolveAsset(assetId);
            if (design == null) return null;
            // Open pieces can be drawn open: a gate's swung leaf, a grille's bars drawn back.
            source = open ? design.OpenCells ?? design.SpentCells ?? design.Cells : design.Cells;
        }
        if (source == null || source.Count <= 0) return null;
        var minX = source.Min(c => c.X);
        var minY = source.Min(c => c.Y);
        var minZ = source.Min(c => c.Z);
        // A design on a mount has its cells lifted by that many cells, and the canvas grows to match.
        var mount = BuildingDesign.ResolveAsset(assetId)?.MountCells ?? 0;
        var (chunksX, chunksY, chunksZ, offX, offZ, tall) = DungeonFeature.PropCanvas(
            source.Max(c => c.X) - minX + 1,
            source.Max(c => c.Y) - minY + 1 + mount,
            source.Max(c => c.Z) - minZ + 1);
        // The cells are copied to an array before the task starts, so the background bake never
        // reads the list the design owns while other code may change it.
        var cells = source.ToArray();
        _propJobs[key] = Task.Run(() => (VoxelModel.Bake(canvas =>
        {
            // Cells are shifted so the smallest x, y and z land at the canvas offset; a design
            // whose cells span x 5 to 7 with offX 1 fills canvas x 1 to 3, with y lifted by the
            // mount.
            foreach (var c in cells) canvas.Set(c.X - minX + offX, c.Y - minY + mount, c.Z - minZ + offZ, c.Block);
        }, chunksX, chunksY, chunksZ, false, false, null), tall));
        return null;
    }

    /// <summary>A row of spikes, <paramref name="run"/> tiles long: each tile four cells long holds
    /// four 2×2 basalt pads, and on each pad a two-cell spike, a basalt foot under a stone point.
    /// Cells: pads y0, foot y1, point y2.</summary>
    private static List<AssetCellData> SpikeCells(int run)
    {
        var cells = new List<AssetCellData>();
        for (var tile = 0; tile < run; tile++)
        {
            var lx = tile * 4;
            // Four pads per tile, at x 0 and 2, z 0 and 2.
            foreach (var (ox, oz) in new (int X, int Z)[] { (0, 0), (2, 0), (0, 2), (2, 2) })
            {
                for (var dz = 0; dz < 2; dz++)
                for (var dx = 0; dx < 2; dx++)
                    cells.Add(new AssetCellData { X = lx + ox + dx, Y = 0, Z = oz + dz, Block = BlockType.Basalt });
                // Pads at x 0 take their right column and pads at x 2 their left, so in a tile
                // starting at x 0 the spikes stand at x 1 and 2, beside the tile's middle.
                var x = lx + ox + (ox == 0 ? 1 : 0); // the spike's cell: the pad's corner nearest the tile's middle
                // The same rule along z: pads at z 0 put the spike at z 1, pads at z 2 at z 2.
                var z = oz == 0 ? 1 : 2;
                cells.Add(new AssetCellData { X = x, Y = 1, Z = z, Block = BlockType.Basalt }); // wide foot
                cells.Add(new AssetCellData { X = x, Y = 2, Z = z, Block = BlockType.Stone }); // narrow point
            }
        }
        return cells;
    }

    /// Draws placed props within the cull radius, each lit by the world at its spot and brighter
    /// where loot lies; only a few new models are uploaded a frame.
    public void DrawProps(VoxelWorld world,
        IReadOnlyList<(string asset, Vector3 at, bool open, int turn)> props, Vector3 eye = default, float cullRadius = float.MaxValue)
    {
        // The upload budget is reset every frame, and PropModel spends it; at most three new prop
        // models reach the GPU per call.
        _propUploadBudget = 3;
        foreach (var (assetId, at, open, turn) in props)
        {
            if (!DrawsEntityAt(at, eye, cullRadius)) continue;
            if (PropModel(assetId, open) is { } model)
            {
                SetLightOverride(world, at + new Vector3(0, 1, 0),
                    IsLootAt(at) ? LootFire : 0f);
                model.Draw(_shader, at, turn * CardFront, 1f);
            }
        }
    }

    private static string BuildingDetailKey(StructureFeature building) =>
        $"{building.Name}|{building.OriginX}|{building.OriginZ}|{building.GroundY}|{building.Rotation}|{(building.Prefab as AuthoredPrefab is { } a ? RuntimeHelpers.GetHashCode(a.Definition) : 0)}";

    public void ForgetBuildingDetail()
    {
        foreach (var entry in _buildingDetail.Values) entry.Dispose();
        _buildingDetail.Clear();
        // Pending jobs are forgotten without waiting; their results are simply never collected.
        _buildingDetailJobs.Clear();
        foreach (var (model, _) in _saleSigns.Values) model.Dispose();
        _saleSigns.Clear();
        foreach (var rotor in _rotors.Values) rotor?.Dispose();
        _rotors.Clear();
        ForgetFarmBeds();
    }

    /// <summary>Draws each building's detail: the body as one model, and each door's own model
    /// while that door is shut. Models are prepared on background tasks and uploaded at most two
    /// a frame, nearest buildings first.</summary>
    public void DrawBuildingDetail(VoxelWorld world,
        IReadOnlyList<StructureFeature> buildings, Vector3 eye, float cullRadius)
    {
        _buildingDetailSeen.Clear();
        _detailFrame++;
        _shader.SetVector2("uLightOverride", new Vector2(-1f, -1f));
        var uploads = 0;
        var started = 0;
        // Jobs still running from earlier frames count against the start limit, so no more than
        // two preparations run at once.
        foreach (var job in _buildingDetailJobs.Values) if (!job.IsCompleted) started++;
        // The nearest first: uploads are budgeted a frame, and what the player is looking at
        // should not wait behind buildings at the horizon.
        IReadOnlyList<StructureFeature> near = buildings.Count < 2 ? buildings :
            buildings.OrderBy(b =>
            {
                var dx = b.OriginX + b.WorldSizeX * 0.5f - eye.X;
                var dz = b.OriginZ + b.WorldSizeZ * 0.5f - eye.Z;
                return dx * dx + dz * dz;
            }).ToList();
        foreach (var building in near)
        {
            var key = BuildingDetailKey(building);
            _buildingDetailSeen.Add(key);
            if (!DrawsEntityAt(new Vector3(building.OriginX + building.WorldSizeX * 0.5f,
                building.GroundY + 1, building.OriginZ + building.WorldSizeZ * 0.5f), eye, cullRadius))
                continue;
            _buildingDetail.TryGetValue(key, out var entry);
            // A provisional model built before the world's light had spread gets rebuilt once that
            // light settles — nothing else about the building changed, so the key would not notice.
            var stale = entry is { Provisional: true } && _detailFrame - entry.BuiltOnFrame >= 30 &&
                entry.LightArrived(world);
            if (entry == null || stale)
            {
                if (_buildingDetailJobs.TryGetValue(key, out var job))
                {
                    // A finished job waits in the table while two uploads have already been spent
                    // this frame, and is collected on a later frame.
                    if (job.IsCompleted && uploads < 2)
                    {
                        _buildingDetailJobs.Remove(key);
                        BuildingDetailCacheEntry made;
                        if (job.IsCompletedSuccessfully)
                        {
                            made = UploadBuildingDetail(job.Result);
                            uploads++;
                        }
                        else
                        {
                            Console.WriteLine(
                                $"Building detail for {building.Name} could not be made: {job.Exception?.GetBaseException().Message}");
                            // A failed preparation is stored as an empty entry, so the building
                            // draws nothing and is not retried until its key changes or it leaves
                            // the scene.
                            made = new BuildingDetailCacheEntry();
                        }
                        made.BuiltOnFrame = _detailFrame;
                        // The stale model is disposed only after its replacement is ready, so a
                        // rebuilt building keeps drawing its old model in the frames between.
                        entry?.Dispose();
                        entry = made;
                        _buildingDetail[key] = made;
                    }
                }
                else if (started < 2)
                {
                    var target = building;
                    _buildingDetailJobs[key] = Task.Run(() => PrepareBuildingDetail(world, target));
                    started++;
                }
            }
            if (entry == null) continue;
            entry.Body?.Draw(_shader);
            if (entry.Doors.Count > 0 && building.Prefab is AuthoredPrefab authored)
            {
                var doors = authored.Definition.Doors;
                foreach (var (doorIndex, model) in entry.Doors)
                    if ((uint)doorIndex < (uint)doors.Count && !StructureDoorRegions.IsOpen(world, building, doors[doorIndex]))
                        model.Draw(_shader);
            }
        }
        // Finished jobs for buildings not seen this frame are dropped.
        if (_buildingDetailJobs.Count > 0)
            foreach (var key in _buildingDetailJobs
                .Where(pair => pair.Value.IsCompleted && !_buildingDetailSeen.Contains(pair.Key))
                .Select(pair => pair.Key).ToList())
                _buildingDetailJobs.Remove(key);
        // Allocation-free in the steady state: the same buildings every frame keep their models.
        if (_buildingDetail.Count == _buildingDetailSeen.Count) return;
        foreach (var key in _buildingDetail.Keys.Where(k => !_buildingDetailSeen.Contains(k)).ToList())
        {
            _buildingDetail[key].Dispose();
            _buildingDetail.Remove(key);
        }
    }

    /// <summary>The rotor cells of an authored building as a model of their own, cached per design
    /// and style; null when the rotor holds nothing drawable.</summary>
    private VoxelModel? RotorModel(AuthoredPrefab authored, StructureRotor rotor)
    {
        var key = (authored.Definition, authored.Style);
        if (_rotors.TryGetValue(key, out var cached)) return cached;
        var cells = StructureCells.Of(authored.Definition);
        // Rotor bounds are in whole blocks; times four gives micro-voxels, so a rotor spanning
        // blocks 2 to 4 starts at 8 and runs 12 wide.
        var x0 = rotor.X0 * 4;
        var y0 = rotor.Y0 * 4;
        var z0 = rotor.Z0 * 4;
        var dx = (rotor.X1 - rotor.X0 + 1) * 4;
        var dy = (rotor.Y1 - rotor.Y0 + 1) * 4;
        var dz = (rotor.Z1 - rotor.Z0 + 1) * 4;
        var count = 0;
        VoxelModel? model = new VoxelModel(_gl, canvas =>
        {
            foreach (var ((x, y, z), material) in cells.Blocks)
            {
                if (!rotor.Contains(x, y, z)) continue;
                var type = AuthoredPrefab.ResolveMaterial(material, authored.Style);
                if (!IsRenderable(type)) continue;
                // A whole block fills its four micro-voxels along each axis.
                for (var yy = 0; yy < 4; yy++)
                for (var zz = 0; zz < 4; zz++)
                for (var xx = 0; xx < 4; xx++)
                    canvas.Set(x * 4 + xx - x0, y * 4 + yy - y0, z * 4 + zz - z0, type);
                count++;
            }
            foreach (var ((qx, qy, qz), material) in cells.Quarters)
            {
                if (!rotor.ContainsQuarter(qx, qy, qz)) continue;
                var type = AuthoredPrefab.ResolveMaterial(material, authored.Style);
                if (!IsRenderable(type)) continue;
                canvas.Set(qx - x0, qy - y0, qz - z0, type);
                count++;
            }
        }, (dx + BedTile - 1) / BedTile, (dy + BedTile - 1) / BedTile, (dz + BedTile - 1) / BedTile, 4, 1f);
        // A rotor with nothing drawable is cached as null, so the model is not built and thrown
        // away again every frame.
        if (count == 0) { model.Dispose(); model = null; }
        _rotors[key] = model;
        return model;
    }

    /// The hubs turning in place: each is drawn through a matrix taking the centre to the origin,
    /// carrying the angle about its own axis, the facing turn, and back to the hub.
    public void DrawRotors(VoxelWorld world, IReadOnlyList<(StructureFeature Building, float Angle)> rotors, Vector3 eye, float cullRadius)
    {
        foreach (var (building, angle) in rotors)
        {
            if (building.Prefab is not AuthoredPrefab authored) continue;
            if (authored.Definition.Rotor is not { } rotor) continue;
            var hub = Windmills.HubOf(building, rotor);
            if (!DrawsEntityAt(hub, eye, cullRadius)) continue;
            if (RotorModel(authored, rotor) is not { } model) continue;
            var pivot = new Vector3((rotor.HubX - rotor.X0) * 4f, (rotor.HubY - rotor.Y0) * 4f, (rotor.HubZ - rotor.Z0) * 4f);
            var spin = rotor.AboutX ? Matrix4x4.CreateRotationX(angle) : Matrix4x4.CreateRotationZ(angle);
            // Order matters: the pivot is moved to the origin before spinning, so the blades turn
            // about the hub and not the model's corner, then scaled and faced before
            // DrawWithMatrix places it at the hub.
            var model2 = Matrix4x4.CreateTranslation(-pivot) * spin * Matrix4x4.CreateScale(LampSpread)
                * Matrix4x4.CreateRotationY(-building.Rotation * CardFront);
            SetLightOverride(world, hub);
            model.DrawWithMatrix(_shader, hub, model2);
        }
        // The model matrix is reset so later draws that do not set their own are not left with the
        // last rotor's transform.
        _shader.SetMatrix("uModel", Matrix4x4.Identity);
    }

    public void DrawSaleSigns(VoxelWorld world, IReadOnlyList<HomeSignFeature> signs, Vector3 eye, float cullRadius)
    {
        _saleSignsSeen.Clear();
        _saleSignFrame++;
        _shader.SetVector2("uLightOverride", new Vector2(-1f, -1f));
        foreach (var sign in signs)
        {
            var key = (sign.X, sign.Z, sign.GroundY, sign.Facing.Item1, sign.Facing.Item2);
            _saleSignsSeen.Add(key);
            if (!DrawsEntityAt(new Vector3(sign.X + 0.5f, sign.FootY, sign.Z + 0.5f), eye, cullRadius))
                continue;
            // A sign drawn on dusk's gloom is rebuilt once the light settles in, as buildings
            // are — otherwise its plank and lettering stay the colour of the hour they went up in.
            if (_saleSigns.TryGetValue(key, out var made) && made.Item1.Provisional &&
                _saleSignFrame - made.Item2 >= 30 &&
                made.Item1.LightArrived(world))
            {
                made.Item1.Dispose();
                _saleSigns.Remove(key);
            }
            if (!_saleSigns.TryGetValue(key, out made))
            {
                var quarters = new Dictionary<(int X, int Y, int Z), BlockType>();
                foreach (var (x, y, z, type) in sign.Quarters())
                    quarters[(x, y, z)] = type;
                // Signs are built straight on the render thread, without the background jobs or
                // upload budget buildings use.
                made = (new BuildingDetailModel(_gl, world, quarters), _saleSignFrame);
                _saleSigns[key] = made;
            }
            made.Item1.Draw(_shader);
        }
        if (_saleSigns.Count == _saleSignsSeen.Count) return;
        foreach (var key in _saleSigns.Keys.Where(k => !_saleSignsSeen.Contains(k)).ToList())
        {
            _saleSigns[key].Item1.Dispose();
            _saleSigns.Remove(key);
        }
    }

    private static PreparedBuildingDetail PrepareBuildingDetail(VoxelWorld world, StructureFeature building)
    {
        Entities.BuildingDetail.Split(building, out var body, out var doorGroups);
        BuildingDetailModel.Prepared? prepared = body.Count > 0 ? BuildingDetailModel.Prepare(world, body) : null;
        var doors = new List<(int Door, BuildingDetailModel.Prepared Cells)>();
        if (building.Prefab is AuthoredPrefab authored)
        {
            var defs = authored.Definition.Doors;
            // Every door's group gets its own model, so opening the door only stops drawing it.
            foreach (var (door, member) in doorGroups)
            {
                if (member.Count == 0) continue;
                var index = defs.IndexOf(door);
                if (index >= 0) doors.Add((index, BuildingDetailModel.Prepare(world, member)));
            }
        }
        return new PreparedBuildingDetail(prepared, doors);
    }
    /// Uploads a prepared detail's meshes; runs on the render thread.
    private BuildingDetailCacheEntry UploadBuildingDetail(PreparedBuildingDetail prepared)
    {
        var entry = new BuildingDetailCacheEntry();
        if (prepared.Body != null) entry.Body = new BuildingDetailModel(_gl, prepared.Body);
        foreach (var (door, cells) in prepared.Doors)
            entry.Doors.Add((door, new BuildingDetailModel(_gl, cells)));
        return entry;
    }
}
