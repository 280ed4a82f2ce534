using System.Numerics;
using Belnozo.Rendering;
using Belnozo.Core;
using Silk.NET.OpenGL;

namespace Belnozo.World.Lod;

/// <summary>
/// The distant world's far field drawn through OpenGL. One mesh per uploaded window of each tile, drawn at the tile's origin. Solid and water
/// share the near terrain's own shaders, built with the LOD permutation. Tiles still fading in draw through the FADE permutation. Columns whose
/// detailed chunks are ready are skipped, and groups whose owner is still fading in draw retracting. A quick mesh replaced by its smooth successor
/// keeps fading out until the crossfade ends.
/// </summary>
public sealed class LodRenderer : IDisposable
{
    private readonly GL _gl;
    private readonly ShaderProgram _programGround;        // unfaded solid and water
    private readonly ShaderProgram _programFade;          // solid and water mid-fade
    // The HD far sea's shaders: the same LOD permutations as _programGround/_programFade plus HDWATER. Absent when they fail to build.
    private readonly ShaderProgram? _programWaterHd;      // unfaded tiles, on the HD water pass
    private readonly ShaderProgram? _programWaterHdFade;  // tiles mid-fade, on the HD water pass
    // True while the HD water pass draws, what picks _programWaterHd over _programGround for the water windows.
    private bool _hdPass;
    // The LOD water's alpha, set on the uAlpha uniform.
    private const float WaterAlpha = 0.88f;
    // LOD ground meshes sit this many voxels down so gentle LOD terrain does not float. Water stays put.
    public const float GroundSinkVoxels = 0.25f;
    /// <summary>What a tile's GroupDraw says of a column: not drawn (0), drawn as its own band's
    /// ground, or drawn standing in for a finer tile that is not up or is still fading in.</summary>
    public const byte DrawOwn = 1, DrawStandIn = 2;
    /// <summary>
    /// The null-forgiving operator holds because _hdPass is set only after both HD programs are
    /// checked to exist.
    /// </summary>
    private Belnozo.Rendering.ShaderProgram SolidProgram(bool water) => water && _hdPass ? _programWaterHd! : _programGround;
    private Belnozo.Rendering.ShaderProgram FadeProgram(bool water) => water && _hdPass ? _programWaterHdFade! : _programFade;

    public int DrawCalls { get; private set; }
    public long Triangles { get; private set; }
    public long UploadedBytesThisFrame { get; private set; }

    public void BeginFrame()
    {
        DrawCalls = 0;
        Triangles = 0;
    }

    // A first instance fades in only when a handover covered it; otherwise it starts unfaded.
    internal static double ReadySinceTimeFor(bool wasCovered, double now) => wasCovered ? now : double.NaN;

    // A column is hidden from the LOD once its detail is ready.
    internal static bool ColumnHiddenByDetail(bool columnDetailReady) => columnDetailReady;

    internal static bool CoverRuleAppliesTo(LodLevel level) => true;

    private readonly Dictionary<LodTileKey, LodGpuTile> _gpu = new Dictionary<LodTileKey, LodGpuTile>();
    // Quick meshes replaced by a smooth one, with the time their fade out started.
    private readonly Dictionary<LodTileKey, (LodGpuTile Tile, double Since)> _retiringQuick = new Dictionary<LodTileKey, (LodGpuTile Tile, double Since)>();

    public LodRenderer(GL gl, string vertexPath, string fragmentPath)
    {
        _gl = gl;
        if (gl is not null)
        {
            _programGround = new ShaderProgram(gl, vertexPath, fragmentPath, ["LOD"]);
            _programFade = new ShaderProgram(gl, vertexPath, fragmentPath, ["LOD", "FADE"]);
            // A machine that fails to build the HDWATER permutation keeps the two programs above and plain far water.
            try
            {
                _programWaterHd = new ShaderProgram(gl, vertexPath, fragmentPath, ["LOD", "HDWATER"]);
                _programWaterHdFade = new ShaderProgram(gl, vertexPath, fragmentPath, ["LOD", "FADE", "HDWATER"]);
            }
            catch (Exception error)
            {
                // Only the first HD program can exist here, since a throw in the second
                // constructor leaves its field unassigned.
                _programWaterHd?.Dispose();
                _programWaterHd = null;
                _programWaterHdFade = null;
                Console.WriteLine("The far sea's high definition is unavailable on this machine. " + error.Message);
            }
        }
    }

public void UploadPending(LodField field, double now, int byteBudget)
    {
        UploadedBytesThisFrame = 0;
        // The sweep runs before uploading so freed tiles are gone before any new ones go up.
        Sweep(field);
        HitchLog.Lap("lod sweep");
        if (_gl is null) return;

        foreach (LodTileEntry entry in field.Tiles.Values)
        {
            if (entry.Status != LodTileStatus.ReadyToUpload) continue;

            LodTileMesh mesh;
            bool isQuick;
            using (entry.BuildLock.EnterScope())
            {
                // Status and mesh are read again under the lock, since a build may have changed
                // them after the unlocked check.
                if (entry.Status != LodTileStatus.ReadyToUpload || entry.PendingMesh is not { } pending) continue;
                mesh = pending;
                isQuick = entry.PendingIsQuick;
            }

            if (mesh.IsEmpty)
            {
                // The mesh is cleared only if no newer mesh replaced it while the lock was free;
                // otherwise the newer one stays pending.
                using (entry.BuildLock.EnterScope()) if (ReferenceEquals(entry.PendingMesh, mesh)) { entry.PendingMesh = null; entry.Status = LodTileStatus.Uploaded; }
                continue;
            }

            long bytes = BytesOf(mesh);
            // Budget always allows at least one upload so the first frames still populate the far field.
            if (UploadedBytesThisFrame > 0 && UploadedBytesThisFrame + bytes > byteBudget) continue;

            bool firstDraw = !_gpu.ContainsKey(entry.Key);
            // A smooth mesh replacing a quick one; the quick one keeps fading out.
            bool quickWasCurrent = !firstDraw && entry.CurrentIsQuick && !isQuick;
            // A replaced mesh is freed unless it is a quick one handing over to a smooth one,
            // which moves to the retiring list.
            if (_gpu.TryGetValue(entry.Key, out var existing))
            {
                if (quickWasCurrent)
                {
                    // A quick tile still retiring from an earlier swap is freed, since only one
                    // retiring tile is kept per key.
                    if (_retiringQuick.TryGetValue(entry.Key, out var earlier)) earlier.Tile.Dispose(_gl);
                    _retiringQuick[entry.Key] = (existing, now);
                }
                else existing.Dispose(_gl);
            }

            var gpu = LodGpuTile.Upload(_gl, mesh);
            // Same check as for empty meshes: a newer pending mesh keeps its status and is
            // uploaded on a later pass.
            using (entry.BuildLock.EnterScope()) if (ReferenceEquals(entry.PendingMesh, mesh)) { entry.PendingMesh = null; entry.Status = LodTileStatus.Uploaded; }
            _gpu[entry.Key] = gpu;
            entry.Gpu = gpu;
            // A first instance starts its fade from the handover mark; a smooth mesh replacing a quick one fades in from now.
            if (firstDraw) entry.ReadySinceTime = ReadySinceTimeFor(entry.HandoverCovered, now);
            else if (quickWasCurrent) entry.QuickFullFadeSince = now;
            // The mark has done its job whether or not it suppressed anything.
            entry.HandoverCovered = false;
            // The slot now holds the latest command's mesh, quick or smooth.
            entry.CurrentIsQuick = isQuick;
            field.InvalidateDrawSoon();
            UploadedBytesThisFrame += bytes;
        }

        HitchLog.Lap("lod tile uploads");
        // Runs even when nothing uploaded.
        field.ResolveIfDirty();
    }

    /// <summary>
    /// Frees the GPU tiles, and the retiring quick tiles, whose entries the field no longer holds.
    /// </summary>
    public void Sweep(LodField field)
    {
        if (_gl is null) return;
        bool coverCleared = false;
        if (_gpu.Count > 0)
        {
            // Keys are copied first because entries are removed while looping.
            foreach (var key in _gpu.Keys.ToArray())
            {
                if (field.Tiles.ContainsKey(key)) continue;
                _gpu[key].Dispose(_gl);
                _gpu.Remove(key);
                coverCleared = true;
            }
        }
        // A retiring quick tile would otherwise outlive its field.
        if (_retiringQuick.Count > 0)
        {
            foreach (var key in _retiringQuick.Keys.ToArray())
            {
                if (!field.Tiles.ContainsKey(key))
                {
                    _retiringQuick[key].Tile.Dispose(_gl);
                    _retiringQuick.Remove(key);
                }
            }
        }
        // No tile entry changed, so nothing else invalidated the draw.
        if (coverCleared) field.InvalidateDraw();
    }

    private static long BytesOf(LodTileMesh m)
    {
        long bytes = 0;
        foreach (var w in m.Windows)
            bytes += ((long)w.GroundVertices.Length * 2 + w.GroundIndices.Length + (long)w.WaterVertices.Length * 2 + w.WaterIndices.Length) * 4;
        return bytes;
    }

public void DrawGround(LodField field, VoxelWorld world, Camera camera,
        Action<Belnozo.Rendering.ShaderProgram> bindWorldUniforms, Belnozo.Rendering.ShaderProgram sharedShaderToRestore, double now, float crossfadeSeconds)
        => DrawPass(field, world, camera, bindWorldUniforms, sharedShaderToRestore, now, crossfadeSeconds, water: false);

    /// <param name="hd">True draws the far sea through the HDWATER programs when they built.</param>
    /// <param name="hdBlended">True blends the HD pass by source alpha.</param>
    public void DrawWater(LodField field, VoxelWorld world, Camera camera,
        Action<Belnozo.Rendering.ShaderProgram> bindWorldUniforms, Belnozo.Rendering.ShaderProgram sharedShaderToRestore, double now, float crossfadeSeconds, bool hd = false, bool hdBlended = false)
    {
        if (_gl is null) return;
        if (hd && _programWaterHd is not null && _programWaterHdFade is not null)
        {
            _hdPass = true;
            // Alpha factors of zero write zero alpha to the target wherever the HD water draws.
            if (hdBlended)
            {
                _gl.Enable(EnableCap.Blend);
                _gl.BlendFuncSeparate(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha, BlendingFactor.Zero, BlendingFactor.Zero);
            }
            // The flag and blend state are restored even if the pass throws, so later ground draws
            // use the plain program.
            try
            {
                DrawPass(field, world, camera, bindWorldUniforms, sharedShaderToRestore, now, crossfadeSeconds, water: true);
            }
            finally
            {
                _hdPass = false;
                if (hdBlended) _gl.Disable(EnableCap.Blend);
            }
            return;
        }

        _gl.Enable(EnableCap.Blend);
        _gl.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);
        // Plain far water is drawn translucent without writing depth, so what lies behind it stays
        // visible.
        _gl.DepthMask(false);
        DrawPass(field, world, camera, bindWorldUniforms, sharedShaderToRestore, now, crossfadeSeconds, water: true);
        _gl.DepthMask(true);
        _gl.Disable(EnableCap.Blend);
    }

    /// <summary>
    /// How far the LOD's meshes sit down, in voxels: ground by <see cref="GroundSinkVoxels"/>, water not at all.
    /// </summary>
    public static float SinkFor(bool water) => water ? 0f : GroundSinkVoxels;

    /// <summary>
    /// One pass of the far field. Solid and water share the same windows, the same LOD chain, and the same draw logic apart from which element groups
    /// each window carries and which shader draws it.
    /// </summary>
    private void DrawPass(LodField field, VoxelWorld world, Camera camera,
        Action<Belnozo.Rendering.ShaderProgram> bindWorldUniforms, Belnozo.Rendering.ShaderProgram sharedShaderToRestore,
        double now, float crossfadeSeconds, bool water)
    {
        if (_gl is null) return;

        // Unfaded tiles first, then those still fading in.
        for (int pass = 0; pass < 2; pass++)
        {
            bool fading = pass == 1;
            var program = fading ? FadeProgram(water) : SolidProgram(water);
            bool programApplied = false;

            foreach (var (key, entry) in field.Tiles)
            {
                if (!entry.DrawsAnything) continue;
                if (entry.Gpu is not LodGpuTile gpu) continue;

                // NaN marks no fade, so it maps to infinite age and the tile counts as unfaded.
                double age = double.IsNaN(entry.ReadySinceTime) ? double.PositiveInfinity : now - entry.ReadySinceTime;
                double quickFadeAge = double.IsNaN(entry.QuickFullFadeSince) ? double.PositiveInfinity : now - entry.QuickFullFadeSince;
                // The younger of the two fades decides, so a tile mid-fade under either mark draws
                // in the fade pass.
                double fadeAge = Math.Min(age, quickFadeAge);
                // A zero crossfade never fades and leaves no division by zero below.
                bool winding = fadeAge < crossfadeSeconds && crossfadeSeconds > 0f;
                // Each tile draws in exactly one of the two passes.
                if (winding != fading) continue;

                // Chunks are 32 blocks wide, so a 4 chunk tile spans 128 blocks.
                int tileBlocks = entry.Band.TileChunks * 32;
                // The box reaches down by the ground sink so sunk meshes stay inside it.
                var tMin = new Vector3(gpu.OriginX, gpu.MinWorldY - GroundSinkVoxels, gpu.OriginZ);
                var tMax = new Vector3(gpu.OriginX + tileBlocks, gpu.MaxWorldY + 1, gpu.OriginZ + tileBlocks);
                if (!camera.IsBoxVisible(tMin, tMax)) continue;

                // Program state and world uniforms are bound once per pass, and only when some
                // tile is visible.
                if (!programApplied)
                {
                    program.Use();
                    bindWorldUniforms(program);
                    program.SetFloat("uLodSink", SinkFor(water));
                    if (water) program.SetFloat("uAlpha", WaterAlpha);
                    programApplied = true;
                }

                program.SetFloat("uLodStride", entry.Band.Stride);
                program.SetMatrix("uModel", Matrix4x4.CreateScale(entry.Band.Stride));

                if (winding)
                {
                    // With a 0.5 s crossfade, a fade age of 0.2 s gives uFadeT 0.4.
                    program.SetFloat("uFadeT", (float)Math.Clamp(fadeAge / crossfadeSeconds, 0, 1));
                    program.SetFloat("uFadeSense", 1f);   // 1 fades in; 0 fades out
                }

                int perTile = entry.Band.TileChunks;
                foreach (var window in gpu.Windows)
                {
                    var groups = water ? window.WaterGroups : window.GroundGroups;
                    if (groups.Length == 0) continue;

                    program.SetVector3("uChunkOrigin", new Vector3(gpu.OriginX, window.OriginY, gpu.OriginZ));

                    // Consecutive drawn slots merge into one draw call. A skipped or retracting slot flushes the merged run.
                    RunCoalescer run = default;
                    void FlushRun()
                    {
                        if (run.Break() is not { } span) return;
                        window.DrawGroup(_gl, water, span.Item1, span.Item2);
                        DrawCalls++;
                        Triangles += span.Item2 / 3;
                    }
                    // Slot is lz + lx * perTile, yet chunkX takes lz and chunkZ takes lx below;
                    // the two must stay paired this way or the cover test reads the wrong column.
                    for (int lx = 0; lx < perTile; lx++)
                    for (int lz = 0; lz < perTile; lz++)
                    {
                        int slot = lz + lx * perTile;
                        if (entry.GroupDraw[slot] == 0) { FlushRun(); continue; }

                        var group = groups[slot];
                        int indexOffset = group.Offset, indexCount = group.Count;
                        if (indexCount == 0) { FlushRun(); continue; }

                        // With perTile 4 and TileX 3, lz 2 gives chunk column X = 3 * 4 + 2 = 14.
                        int chunkX = entry.Key.TileX * perTile + lz;
                        int chunkZ = entry.Key.TileZ * perTile + lx;
                        if (CoverRuleAppliesTo(entry.Band.Level) && ColumnHiddenByDetail(world.IsColumnDetailReady(chunkX, chunkZ))) { FlushRun(); continue; }

                        // A slot whose owner is still fading in draws alone through the fade
                        // program, fading out as the owner fades in.
                        if (TryGetRetractFadeT(entry, slot, now, crossfadeSeconds, out float retractFadeT))
                        {
                            FlushRun();
                            DrawRetracting(_gl, window, water, indexOffset, indexCount, entry, gpu, bindWorldUniforms, retractFadeT);
                            // Back on the window's own program for the remaining cells.
                            program.Use();
                            // DrawRetracting left the shared fade program with uFadeSense 0 and
                            // the cell's own fadeT; when this pass draws through that same program
                            // the tile's fade-in values are set again before more cells draw. The
                            // other uniforms it set match this tile.
                            if (winding && ReferenceEquals(program, FadeProgram(water)))
                            {
                                program.SetFloat("uFadeT", (float)Math.Clamp(fadeAge / crossfadeSeconds, 0, 1));
                                program.SetFloat("uFadeSense", 1f);
                            }
                            continue;
                        }

                        run.Extend(indexOffset, indexCount);
                    }
                    FlushRun();
                }
            }
        }

        DrawRetiringQuickTiles(field, world, camera, bindWorldUniforms, now, crossfadeSeconds, water);

        // Leave the world's shared program current.
        sharedShaderToRestore.Use();
    }

    /// <summary>
    /// Draws the quick meshes replaced by a smooth one while they fade out, with the same column cover and retract skips as the main pass.
    /// Those whose fade has ended are freed.
    /// </summary>
    private void DrawRetiringQuickTiles(LodField field, VoxelWorld world, Camera camera,
        Action<Belnozo.Rendering.ShaderProgram> bindWorldUniforms, double now, float crossfadeSeconds, bool water)
    {
        if (_gl is null || _retiringQuick.Count == 0) return;

        bool applied = false;
        foreach (var key in _retiringQuick.Keys.ToArray())
        {
            var (gpu, started) = _retiringQuick[key];
            // A retiring tile whose fade has run out, or with no crossfade, is freed here rather
            // than drawn.
            if (crossfadeSeconds <= 0f || now - started >= crossfadeSeconds)
            {
                gpu.Dispose(_gl);
                _retiringQuick.Remove(key);
                continue;
            }
            // A tile whose entry draws nothing is kept but not drawn until its fade runs out.
            if (!field.Tiles.TryGetValue(key, out var entry) || !entry.DrawsAnything) continue;

            int tileBlocks = entry.Band.TileChunks * 32;
            var tMin = new Vector3(gpu.OriginX, gpu.MinWorldY - GroundSinkVoxels, gpu.OriginZ);
            var tMax = new Vector3(gpu.OriginX + tileBlocks, gpu.MaxWorldY + 1, gpu.OriginZ + tileBlocks);
            if (!camera.IsBoxVisible(tMin, tMax)) continue;

            float fadeT = (float)Math.Clamp((now - started) / crossfadeSeconds, 0, 1);

            var program = FadeProgram(water);
            if (!applied)
            {
                program.Use();
                bindWorldUniforms(program);
                program.SetFloat("uLodSink", SinkFor(water));
                if (water) program.SetFloat("uAlpha", WaterAlpha);
                applied = true;
            }

            program.SetFloat("uLodStride", entry.Band.Stride);
            program.SetMatrix("uModel", Matrix4x4.CreateScale(entry.Band.Stride));
            program.SetFloat("uFadeT", fadeT);
            program.SetFloat("uFadeSense", 0f);

            int perTile = entry.Band.TileChunks;
            foreach (var window in gpu.Windows)
            {
                var groups = water ? window.WaterGroups : window.GroundGroups;
                if (groups.Length == 0) continue;
                program.SetVector3("uChunkOrigin", new Vector3(gpu.OriginX, window.OriginY, gpu.OriginZ));

                RunCoalescer run = default;
                void FlushRun()
                {
                    if (run.Break() is not { } span) return;
                    window.DrawGroup(_gl, water, span.Item1, span.Item2);
                    DrawCalls++;
                    Triangles += span.Item2 / 3;
                }
                for (int lx = 0; lx < perTile; lx++)
                for (int lz = 0; lz < perTile; lz++)
                {
                    int slot = lz + lx * perTile;
                    // The GroupDraw and group lengths are checked since this retiring mesh may predate the
                    // entry's current slot layout.
                    if (entry.GroupDraw.Length <= slot || groups.Length <= slot || entry.GroupDraw[slot] == 0) { FlushRun(); continue; }

                    var group = groups[slot];
                    int indexOffset = group.Offset, indexCount = group.Count;
                    if (indexCount == 0) { FlushRun(); continue; }

                    int chunkX = entry.Key.TileX * perTile + lz;
                    int chunkZ = entry.Key.TileZ * perTile + lx;
                    if (CoverRuleAppliesTo(entry.Band.Level) && ColumnHiddenByDetail(world.IsColumnDetailReady(chunkX, chunkZ))) { FlushRun(); continue; }

                    // Retracting slots are left to the main pass, which draws them through their
                    // own fade.
                    if (TryGetRetractFadeT(entry, slot, now, crossfadeSeconds, out _)) { FlushRun(); continue; }
                    run.Extend(indexOffset, indexCount);
                }
                FlushRun();
            }
        }
    }

    /// <summary>
    /// Whether the slot's owning tile is still fading in; if so, <paramref name="fadeT"/> is its progress and the slot draws retracting.
    /// </summary>
    internal static bool TryGetRetractFadeT(LodTileEntry entry, int slot, double now, float crossfadeSeconds, out float fadeT)
    {
        fadeT = 0f;
        // The unsigned cast also rejects a negative slot.
        if ((uint)slot >= (uint)entry.GroupOwner.Length) return false;
        var owner = entry.GroupOwner[slot];
        if (owner is null || owner.Gpu is null || double.IsNaN(owner.ReadySinceTime) || crossfadeSeconds <= 0f) return false;
        double age = now - owner.ReadySinceTime;
        // Age below zero means the owner's start time is later than now, and that also counts as
        // no retract.
        if (age < 0 || age >= crossfadeSeconds) return false;
        fadeT = (float)Math.Clamp(age / crossfadeSeconds, 0, 1);
        return true;
    }

    private void DrawRetracting(GL gl, LodGpuWindow window, bool water, int offset, int count, LodTileEntry entry, LodGpuTile gpu,
        Action<Belnozo.Rendering.ShaderProgram> bindWorldUniforms, float fadeT)
    {
        var program = FadeProgram(water);
        program.Use();
        bindWorldUniforms(program);
        // Every uniform is rebound, since this switches program in the middle of a pass.
        program.SetFloat("uLodSink", SinkFor(water));
        if (water) program.SetFloat("uAlpha", WaterAlpha);
        program.SetFloat("uLodStride", entry.Band.Stride);
        program.SetMatrix("uModel", Matrix4x4.CreateScale(entry.Band.Stride));
        program.SetVector3("uChunkOrigin", new Vector3(gpu.OriginX, window.OriginY, gpu.OriginZ));
        program.SetFloat("uFadeT", fadeT);
        program.SetFloat("uFadeSense", 0f);
        window.DrawGroup(gl, water, offset, count);
        DrawCalls++;
        Triangles += count / 3;
    }

    public void Dispose()
    {
        if (_gl is { } gl)
        {
            foreach (var gpu in _gpu.Values) gpu.Dispose(gl);
            foreach (var (retiring, _) in _retiringQuick.Values) retiring.Dispose(gl);
            _programGround?.Dispose();
            _programFade?.Dispose();
            _programWaterHd?.Dispose();
            _programWaterHdFade?.Dispose();
        }
        _gpu.Clear();
        _retiringQuick.Clear();
    }
}

internal sealed class LodGpuTile
{
    public LodGpuWindow[] Windows = Array.Empty<LodGpuWindow>();
    public int OriginX, OriginZ, MinWorldY, MaxWorldY;

    public static LodGpuTile Upload(GL gl, LodTileMesh mesh)
    {
        var windows = new LodGpuWindow[mesh.Windows.Length];
        for (int k = 0; k < mesh.Windows.Length; k++)
            windows[k] = LodGpuWindow.Upload(gl, mesh.Windows[k]);
        return new LodGpuTile { OriginX = mesh.OriginX, OriginZ = mesh.OriginZ, MinWorldY = mesh.MinWorldY, MaxWorldY = mesh.MaxWorldY, Windows = windows };
    }

    public void Dispose(GL gl)
    {
        foreach (var w in Windows) w.Dispose(gl);
    }
}

/// <summary>
/// One window's solid and water meshes, each with its own VAO, vertex, light and index buffers. Either half may be absent. A
/// window with no water indices holds no water meshes at all.
/// </summary>
internal sealed class LodGpuWindow
{
    public uint GroundVao, GroundVbo, GroundLightVbo, GroundEbo;
    public uint WaterVao, WaterVbo, WaterLightVbo, WaterEbo;
    public (int Offset, int Count)[] GroundGroups = Array.Empty<(int, int)>();
    public (int Offset, int Count)[] WaterGroups = Array.Empty<(int, int)>();
    public int OriginY;

    public static LodGpuWindow Upload(GL gl, LodTileWindowMesh mesh)
    {
        var result = new LodGpuWindow { OriginY = mesh.OriginY, GroundGroups = mesh.GroundGroups, WaterGroups = mesh.WaterGroups };

        if (mesh.GroundIndices.Length > 0)
            (result.GroundVao, result.GroundVbo, result.GroundLightVbo, result.GroundEbo) = UploadOne(gl, mesh.GroundVertices, mesh.GroundLight, mesh.GroundIndices);
        if (mesh.WaterIndices.Length > 0)
            (result.WaterVao, result.WaterVbo, result.WaterLightVbo, result.WaterEbo) = UploadOne(gl, mesh.WaterVertices, mesh.WaterLight, mesh.WaterIndices);

        return result;
    }

    /// <summary>
    /// Uploads one mesh half under a fresh VAO. The attribute layout comes from <see cref="GpuMesh.ConfigureAttributes"/>, so it
    /// matches the slots the near terrain's own meshes use.
    /// </summary>
    private static (uint, uint, uint, uint) UploadOne(GL gl, uint[] vertices, uint[] light, uint[] indices)
    {
        uint vao = gl.GenVertexArray();
        gl.BindVertexArray(vao);

        uint vbo = gl.GenBuffer();
        gl.BindBuffer(BufferTargetARB.ArrayBuffer, vbo);
        gl.BufferData<uint>(BufferTargetARB.ArrayBuffer, vertices, BufferUsageARB.StaticDraw);

        uint lightVbo = gl.GenBuffer();
        gl.BindBuffer(BufferTargetARB.ArrayBuffer, lightVbo);
        gl.BufferData<uint>(BufferTargetARB.ArrayBuffer, light, BufferUsageARB.StaticDraw);

        Belnozo.Rendering.GpuMesh.ConfigureAttributes(gl, vbo, lightVbo);

        uint ebo = gl.GenBuffer();
        gl.BindBuffer(BufferTargetARB.ElementArrayBuffer, ebo);
        gl.BufferData<uint>(BufferTargetARB.ElementArrayBuffer, indices, BufferUsageARB.StaticDraw);

        // The VAO is unbound so later buffer binds do not change its element buffer.
        gl.BindVertexArray(0);
        return (vao, vbo, lightVbo, ebo);
    }

    public unsafe void DrawGroup(GL gl, bool water, int indexOffset, int indexCount)
    {
        uint vao = water ? WaterVao : GroundVao;
        // A zero VAO means this half was never uploaded because it had no indices, so there is
        // nothing to draw.
        if (vao == 0) return;
        gl.BindVertexArray(vao);
        // The offset is in bytes within the bound element buffer: index 600 starts at byte 2400.
        gl.DrawElements(PrimitiveType.Triangles, (uint)indexCount, DrawElementsType.UnsignedInt, (void*)(indexOffset * sizeof(uint)));
    }

    public void Dispose(GL gl)
    {
        if (GroundVao != 0) gl.DeleteVertexArray(GroundVao);
        if (GroundVbo != 0) gl.DeleteBuffer(GroundVbo);
        if (GroundLightVbo != 0) gl.DeleteBuffer(GroundLightVbo);
        if (GroundEbo != 0) gl.DeleteBuffer(GroundEbo);
        if (WaterVao != 0) gl.DeleteVertexArray(WaterVao);
        if (WaterVbo != 0) gl.DeleteBuffer(WaterVbo);
        if (WaterLightVbo != 0) gl.DeleteBuffer(WaterLightVbo);
        if (WaterEbo != 0) gl.DeleteBuffer(WaterEbo);
    }
}
