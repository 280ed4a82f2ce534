using System.Numerics;
using Belnozo.Animation;
using Belnozo.Core;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;
using Vec3 = System.Numerics.Vector3;
using Mat4 = System.Numerics.Matrix4x4;

namespace Belnozo.Rendering;

public sealed partial class SceneRenderer : IDisposable
{
    /// <summary>One stretch of a boat's wake between two ripples: the two foam arms off the hull's sides, then the
    /// churned water down the middle.</summary>
    private void DrawWakeStretch(Vehicle.WakeRipple older, Vehicle.WakeRipple newer, float beam, float time, float share)
    {
        // The churn fades as a ripple ages, builds in over its first moments, and is weaker behind a slow boat.
        float Churn(Vehicle.WakeRipple p)
        {
            // The age is taken as a share of the life, with the life floored at 0.01 so a zero
            // life does not divide by zero. The fade reaches zero at 1/1.7, about 59% of the life.
            // The build-in is full after 1/6 of a second. Speed is scaled so that 10 or more
            // counts as full strength, with a floor of 0.3.
            float age = p.Age / MathF.Max(0.01f, p.Life);
            return MathF.Max(0f, 1f - age * 1.7f) * MathF.Min(1f, p.Age * 6f) * Math.Clamp(p.Speed / 10f, 0.3f, 1f)
                   * (0.7f + 0.3f * FoamHash(p.Seed, 5));
        }

        // The churned band spreads as it ages.
        float Width(Vehicle.WakeRipple w) => beam * (0.75f + 1.6f * w.Age / MathF.Max(0.01f, w.Life));

        // The two values 1 and -1 mirror the arm onto the starboard and port sides.
        foreach (float side in new[] { 1f, -1f })
        {
            (Vec3 olderAt, float olderWidth, float olderAlpha) = ArmAt(older, side, beam);
            (Vec3 newerAt, float newerWidth, float newerAlpha) = ArmAt(newer, side, beam);
            // An arm that is invisible at both ends is skipped, so a ribbon is never drawn at zero
            // alpha.
            if (olderAlpha + newerAlpha <= 0.01f)
                continue;
            Vector4 colour = Foam;
            colour.W = 0.9f;
            // Both arms ride the older ripple's water height, so each ribbon lies on a single
            // level.
            WaterRibbon(olderAt, newerAt, olderWidth, newerWidth, olderAlpha, newerAlpha, colour, older.At.Y, time, share);
        }

        float churnOlder = Churn(older);
        float churnNewer = Churn(newer);
        if (churnOlder + churnNewer <= 0.01f)
            return;
        WaterRibbon(older.At, newer.At, Width(older), Width(newer), churnOlder, churnNewer,
                    new Vector4(0.86f, 0.93f, 0.97f, 0.5f), older.At.Y, time, share);
    }

    /// <summary>The two foam lines peeling off a moving boat's bow, longer and brighter the faster it goes.</summary>
    private void DrawBowWave(Vehicle boat, float time)
    {
        // Below a headway of 1.2 there is no bow wave. The wave's strength then climbs until it is
        // full at a headway of 19.
        if (!boat.Afloat || boat.Headway < 1.2f)
            return;

        BoatHull hull = BoatHull.Of(boat.Machine);
        int length = VehicleBodies.Span(boat.Machine).Item1;
        float voxel = 0.25f;
        Vec3 forward = new(MathF.Cos(boat.Facing), 0f, MathF.Sin(boat.Facing));
        Vec3 right = new(-forward.Z, 0f, forward.X);
        // The bow column is converted from hull-grid voxels, counted from the hull's middle, into
        // world units at 0.25 per voxel.
        float bowAlong = (hull.BowX + 1 - length / 2) * voxel;
        float halfBeam = hull.HalfBeam * voxel;
        Vec3 bow = boat.Position + forward * (bowAlong - WorldScale.ToVoxels(0.2f));
        float speed = Math.Clamp(boat.Headway / 19f, 0f, 1f);
        float reach = WorldScale.ToVoxels(0.8f + 2.2f * speed);
        foreach (float side in new[] { 1f, -1f })
        {
            // Each arm trails back from the bow and angles out by 0.38 of the side vector, then is
            // normalised to unit length so that the reach sets the arm's length.
            Vec3 along = Vector3.Normalize(-forward + right * side * 0.38f);
            Vec3 from = bow + right * side * halfBeam * 0.15f;
            float flicker = 0.85f + 0.15f * MathF.Sin(time * 9f + side * 1.3f);
            // The alpha at the far end is 0, so each arm fades out along its length.
            WaterRibbon(from, from + along * reach, WorldScale.ToVoxels(0.05f), WorldScale.ToVoxels(0.1f + 0.08f * speed),
                        (0.35f + 0.45f * speed) * flicker, 0f, Foam, boat.Position.Y, time, boat.SwellShare);
        }
    }

    /// <summary>A thin wind streak along its velocity, turned to face the camera, fading in and out over its life.</summary>
    private void DrawStreak(Vehicle.WindStreak streak, Camera camera)
    {
        float life = streak.Age / MathF.Max(0.01f, streak.Life);
        // A sine over the life fades the streak in and out, peaking at 0.42 at mid-life. Ages past
        // the life are clamped, giving zero alpha.
        float alpha = MathF.Sin(MathF.PI * Math.Clamp(life, 0f, 1f)) * 0.42f;
        if (alpha <= 0.01f)
            return;

        Vec3 velocity = streak.Velocity;
        // A streak with almost no velocity has no direction to normalise, so it is not drawn.
        if (velocity.LengthSquared() < 0.0001f)
            return;

        Vec3 tail = streak.At - Vector3.Normalize(velocity) * streak.Length;
        Vec3 toEye = camera.Position - streak.At;
        Vec3 across = Vector3.Cross(velocity, toEye);
        // When the velocity points along the line to the eye, the cross product vanishes, so the
        // width is taken from the up axis instead.
        if (across.LengthSquared() < 0.0001f)
            across = Vector3.UnitY;
        across = Vector3.Normalize(across) * WorldScale.ToVoxels(0.02f);
        _fx.Quad(tail - across, tail + across, streak.At + across, streak.At - across, new Vector4(0.96f, 0.98f, 1f, alpha));
    }

    private void EmitFlames(VoxelWorld world, Vec3 eye, float time)
    {
        // The scratch list is cleared so that the emitters from the last frame are not drawn
        // again.
        _flameScratch.Clear();
        world.CollectEmitters(eye, FlameDrawRadius, _flameScratch);
        foreach ((Vec3 at, BlockType fuel) in _flameScratch)
        {
            switch (fuel)
            {
                case BlockType.Flame:
                    // Flame blocks root their embers half a voxel below the emitter point.
                    // Lanterns root theirs half a voxel above, with smaller and fewer embers.
                    FlameAt(at + new Vec3(0f, -0.5f, 0f), time); break;
                case BlockType.Lantern:
                    FlameAt(at + new Vec3(0f, 0.5f, 0f), time, scale: 0.42f, cubes: 3); break;
                case BlockType.Lava:
                    // A bubble only when nothing rests on the surface.
                    if (world.GetBlock((int)MathF.Floor(at.X), (int)MathF.Floor(at.Y) + 1, (int)MathF.Floor(at.Z)) == BlockType.Air)
                        BloopAt(at + new Vec3(0f, 0.5f, 0f), time);
                    break;
            }
        }

        foreach ((Vec3 at, float scale, int cubes) in ExtraFlames)
            FlameAt(at, time, scale: scale, cubes: cubes);
        // Extra flames last only one frame. Callers must queue them again each frame they should
        // show.
        ExtraFlames.Clear();
    }

    private void EmitMotes(VoxelWorld world, Camera camera, float time, Vector2 weatherWind, bool indoors)
    {
        // Weather outside does not reach into a building.
        if (indoors) return;

        Vec3 eye = camera.Position;
        int eyeX = (int)MathF.Floor(eye.X), eyeZ = (int)MathF.Floor(eye.Z);
        int groundY = _litterGround.HeightAt(eyeX, eyeZ, world.Generator.NaturalHeight);
        AmbientAir air = AmbientAir.At(world.Generator.NaturalBiome(eyeX, eyeZ), groundY);
        Vector2 breeze = AmbientLattice.Breeze(weatherWind, time);
        float airDistance = AmbientLattice.AirDistance(weatherWind, time);
        Vector3 eyeMetres = eye * 0.5f;
        EmitLitter(world, air, breeze, airDistance, eyeMetres, (int)MathF.Floor(eye.Y), time);
        EmitSpecks(world, air, breeze, airDistance, eyeMetres, time);
        // The sweep runs after both emit passes, which read the litter ground's height for this
        // frame.
        _litterGround.Sweep(eyeX, eyeZ);
    }

    private void EmitLitter(VoxelWorld world, AmbientAir air, Vector2 wind, float airDistance,
                            Vector3 eyeMetres, int eyeVoxelY, float time)
    {
        if (air.Litter == Litter.None)
            return;
        int count = AmbientLattice.Count(MaxLitter, air.LitterDensity * AmbientAmount);
        if (count <= 0)
            return;
        // The count covers a disc of the litter radius; each cell of that size carries its share of it.
        int perCell = (int)MathF.Ceiling(count * LitterRadiusMetres * LitterRadiusMetres
                                         / (MathF.PI * LitterRadiusMetres * LitterRadiusMetres));
        int cellX = (int)MathF.Floor(eyeMetres.X / LitterRadiusMetres);
        int cellZ = (int)MathF.Floor(eyeMetres.Z / LitterRadiusMetres);
        float near2 = LitterRadiusMetres * LitterRadiusMetres;
        // This walks the eye's cell and its eight neighbours, so the disc of the litter radius
        // around the eye always lies inside the cells searched.
        for (int x = cellX - 1; x <= cellX + 1; x++)
        for (int z = cellZ - 1; z <= cellZ + 1; z++)
        for (int ring = 0; ring < perCell; ring++)
        {
            // This first placement uses a floor of zero only to learn the piece's horizontal spot.
            // Its height is not used, so the floor search is paid only for pieces near enough to
            // be kept.
            BlownPiece day = AmbientLattice.Piece(air.Litter, air, x, z, ring, time,
                                                  LitterRadiusMetres, wind, airDistance, 0f);
            float dx = day.PositionMetres.X - eyeMetres.X, dz = day.PositionMetres.Z - eyeMetres.Z;
            float horizontal = dx * dx + dz * dz;
            if (horizontal > near2) continue;      // skip it before looking for its floor
            int day2X = (int)MathF.Floor(day.PositionMetres.X * 2f);
            int day2Z = (int)MathF.Floor(day.PositionMetres.Z * 2f);
            // The floor under the piece, searched down from the eye's height.
            float floorY = FloorUnder(world, day2X, day2Z, eyeVoxelY, world.Generator.NaturalHeight);
            // Here the same cell, ring and time are placed again on the real floor, so the drawn
            // piece keeps the first call's horizontal spot.
            BlownPiece piece = AmbientLattice.Piece(air.Litter, air, x, z, ring, time,
                                                    LitterRadiusMetres, wind, airDistance, floorY);
            int voxelY = (int)MathF.Floor(piece.PositionMetres.Y * 2f);
            // No litter under a roof.
            if (UnderARoof(world, day2X, voxelY, day2Z)) continue;
            // The piece is full strength out to 13.5 metres and fades linearly to nothing at 18.
            // For example, a piece 15.75 metres away is shown at half strength.
            float shown = 1 - Math.Clamp((MathF.Sqrt(horizontal) - 13.5f) / 4.5f, 0f, 1f);
            float alpha = piece.Alpha * shown;
            if (alpha <= 0.01f) continue;
            Vector3 centre = piece.PositionMetres * 2f;
            if (air.LitterGlow > 0.01f)
            {
                // A faint larger halo around a glowing piece.
                _fx.Box(centre, piece.Forward, piece.Up,
                        WorldScale.ToVoxels(piece.HalfLengthMetres * 1.9f),
                        WorldScale.ToVoxels(piece.HalfWidthMetres * 1.9f),
                        WorldScale.ToVoxels(piece.HalfThickMetres * 1.9f),
                        new Vector4(piece.Colour, alpha * air.LitterGlow * 0.35f));
            }
            _fx.Box(centre, piece.Forward, piece.Up,
                    WorldScale.ToVoxels(piece.HalfLengthMetres),
                    WorldScale.ToVoxels(piece.HalfWidthMetres),
                    WorldScale.ToVoxels(piece.HalfThickMetres),
                    new Vector4(piece.Colour, alpha));
        }
    }

    /// <summary>Whether a roof stands over the point within 40 voxels.</summary>
    public static bool UnderARoof(IVoxelSource world, int x, int y, int z) =>
        SkyCover.Probe(world, x, y, z, y + 40, Overhead.RoofsOnly) == Cover.Sheltered;

    /// <summary>The surface the field should ride at a point: the first solid voxel searched down from the eye's
    /// height, or — when none is found — the ground's natural height.</summary>
    public static float FloorUnder(IVoxelSource world, int x, int z, int eyeY,
                                   Func<int, int, int> naturalHeight)
    {
        int hi = eyeY;
        // The search covers the eye's row down to FloorSearchVoxels below it. Rows outside 0 to
        // 511 are skipped rather than read.
        for (int y = hi; y >= eyeY - FloorSearchVoxels; y--)
        {
            if (y < 0 || y >= 512) continue;
            if (!Blocks.IsSolid(world.GetBlock(x, y, z))) continue;
            // Voxels are half a metre, so the top face of row y sits at (y + 1) * 0.5 metres.
            return (y + 1) * 0.5f;     // the surface the field rides
        }
        return naturalHeight(x, z) * 0.5f;   // nothing solid below: the ground's natural height
    }

    private void EmitSpecks(VoxelWorld world, AmbientAir air, Vector2 wind, float airDistance,
                            Vector3 eyeMetres, float time)
    {
        float density = air.SpeckDensity * AmbientAmount;
        if (density <= 0.001f) return;
        const float reachMetres = 9f, cellMetres = 2.4f, fadeMetres = 2.7f;
        // A reach of 9 metres over 2.4-metre cells needs 4 cells each way, since the ceiling of
        // 3.75 is 4.
        int span = (int)MathF.Ceiling(reachMetres / cellMetres);
        int cellX = (int)MathF.Floor(eyeMetres.X / cellMetres);
        int cellY = (int)MathF.Floor(eyeMetres.Y / cellMetres);
        int cellZ = (int)MathF.Floor(eyeMetres.Z / cellMetres);
        // Vertically the search reaches half as many cells as horizontally.
        int spanY = Math.Max(1, span / 2);
        float near2 = reachMetres * reachMetres;
        int drawn = 0;
        for (int x = cellX - span; x <= cellX + span; x++)
        for (int y = cellY - spanY; y <= cellY + spanY; y++)
        for (int z = cellZ - span; z <= cellZ + span; z++)
        {
            // The cap is checked before any work in the cell, so at most MaxSpecks cubes are
            // drawn, taken in the x, y, z order of the loops.
            if (drawn >= MaxSpecks) return;
            FloatingSpeck speck = AmbientLattice.Speck(x, y, z, eyeMetres, time, wind, airDistance);
            if (speck.Alpha <= 0.01f) continue;
            float dist2 = Vector3.DistanceSquared(speck.PositionMetres, eyeMetres);
            if (dist2 > near2) continue;
            // The cell's fixed share is compared with the density, so a lower density thins out
            // the same cells every frame instead of reshuffling which specks show.
            if (AmbientLattice.CellShare(x, y, z) > density) continue;
            // Specks fade over the last 2.7 metres of the 9-metre reach. For example, a speck 7.65
            // metres away is shown at half strength.
            float shown = 1 - Math.Clamp((MathF.Sqrt(dist2) - (reachMetres - fadeMetres)) / fadeMetres, 0f, 1f);
            float alpha = speck.Alpha * shown * 0.55f;
            if (alpha <= 0.01f) continue;
            Vector3 at = speck.PositionMetres * 2f;
            // No specks under a roof.
            if (UnderARoof(world, (int)MathF.Floor(at.X), (int)MathF.Floor(at.Y), (int)MathF.Floor(at.Z))) continue;
            _fx.Cube(at, WorldScale.ToVoxels(speck.HalfSizeMetres), new Vector4(air.SpeckTint, alpha));
            drawn++;
        }
    }

    private void BloopAt(Vec3 surface, float time)
    {
        // Molten stone bubbles in its own orange rather than in the flame's colours.
        float seed = Hash(surface, 97);
        // Each spot has its own period of 2.6 to 7.1 seconds. A bubble shows only in the first 0.8
        // seconds of each period.
        float period = 2.6f + seed * 4.5f;
        float phase = (time + seed * period * 3f) % period;
        const float Life = 0.8f;                 // seconds a bubble lives
        if (phase >= Life) return;
        float t = phase / Life;
        // The curve 4t(1 - t) is 0 at both ends and 1 at mid-life, so the bubble peaks halfway and
        // the colour is brightest there.
        float height = 4f * t * (1f - t);        // rises and falls over the bubble's life
        float jitter = (Hash(surface, 11) - 0.5f) * 0.5f * t;
        float jitter2 = (Hash(surface, 23) - 0.5f) * 0.5f * t;
        float y = height * (0.5f + seed * 0.7f);
        Vec3 hot = Vector3.Lerp(new Vec3(1f, 0.45f, 0.08f), new Vec3(1f, 0.75f, 0.25f), height);
        _fx.Cube(surface + new Vec3(jitter, y, jitter2), 0.1f + 0.06f * height, new Vector4(hot, 0.95f));
        _fx.Cube(surface + new Vec3(jitter * 0.6f, y * 0.55f, jitter2 * 0.6f), 0.05f, new Vector4(hot, 0.7f));
    }

    private void FlameAt(Vec3 root, float time, float scale = 1f, int cubes = 5)
    {
        // Each ember re-rises on its own offset phase so the set reads as flicker rather than a pulse.
        for (int i = 0; i < cubes; i++)
        {
            float seed = Hash(root, i);
            // Each ember climbs at its own rate and wraps every unit of rise. Its alpha falls to 0
            // as the rise nears 1, so the wrap does not show.
            float rise = (time * (0.9f + seed * 0.5f) + seed * 7f) % 1f;
            float height = rise * 0.95f * scale;
            float sway = 0.1f * scale;
            float wobble = MathF.Sin(time * 5.1f + seed * 31f + height * 6f) * sway;
            float wobble2 = MathF.Cos(time * 4.3f + seed * 17f + height * 6f) * sway;
            float size = (0.16f - 0.1f * rise) * scale;
            // The colour runs from deep red to orange over the first 45% of the rise, then to pale
            // yellow over the rest.
            Vec3 hot = rise < 0.45f
                ? Vector3.Lerp(new Vec3(0.95f, 0.25f, 0.05f), new Vec3(1f, 0.55f, 0.1f), rise / 0.45f)
                : Vector3.Lerp(new Vec3(1f, 0.55f, 0.1f), new Vec3(1f, 0.88f, 0.38f), (rise - 0.45f) / 0.55f);
            float alpha = 0.9f * (1f - rise * rise);
            _fx.Cube(root + new Vec3(wobble, height, wobble2), size, new Vector4(hot, alpha));
        }
    }

    private static float Hash(Vec3 p, int i)
    {
        unchecked
        {
            // unchecked lets the int products and the long multiply wrap instead of throwing, so a
            // far-off point still hashes. Each axis is quantised to eighths of a voxel first, so
            // the same root gives the same seed every frame.
            uint h = (uint)((int)(p.X * 8f) * 73856093 ^ (int)(p.Y * 8f) * 19349663
                            ^ (int)(p.Z * 8f) * 83492791 ^ i * 2654435761L);
            h = (h ^ (h >> 13)) * 1540483477u;
            // Keeps the low 24 bits and divides by 2^24, so the result lies in [0, 1). A float
            // holds 24 bits exactly, so this never rounds up to 1.
            return ((h ^ (h >> 15)) & 0xFFFFFFu) / (float)0x1000000;
        }
    }

    /// <summary>
    /// An item on the preview stand: each blade it shows, centred on its own voxels, tilted and spun.
    /// </summary>
    public void DrawPreviewItem(ItemDefinition item, Vec3 position, float spin, float scale, float tilt = 0f)
    {
        // A matched pair shows both blades side by side; anything else draws its one model.
        foreach ((ItemDefinition display, float side) in BladesOf(item))
        {
            // Generated visuals are baked from the weapon's own shape; imported and external ones substitute it.
            VoxelModel model = ResolveItemModel(display) ?? _weapons.GetValueOrDefault(display.Archetype);
            if (model == null)
                continue;

            UsePalette(HasForgedShape(display) ? null : display.Visual);
            // Centre the model's OWN body voxels on the item's origin at the chosen scale, so whatever shape
            // it is OR how much padding it carries, it sits in the middle of the grid. Tilted slightly back
            // and spun so it reads as a held weapon.
            Mat4 local = model.CentreSolidAndScale(scale) * Mat4.CreateRotationZ(-0.35f + tilt) * Mat4.CreateRotationY(spin);
            // A matched pair stands side by side.
            Vec3 off = Vec3.Transform(new Vec3(0f, 0f, side * WorldScale.ToVoxels(PairApartMetres) * scale),
                                      Mat4.CreateRotationY(spin));
            model.DrawWithMatrix(_shader, position + off, local);
        }
    }

    /// <summary>The built house for a structure SCRIPT, as one model to draw in its own spot, baked ONCE per script
    /// (the bake runs off the frame) rather than re-baking its geometry every frame.</summary>
    private VoxelModel StructureModel(string name)
    {
        StructureDefinition definition = StructureLibrary.Find(name);
        if (definition == null) return null;
        // Blocking on an unfinished bake is only the first drawn appearance; Game warms the full stock at launch.
        VoxelModel.Baked baked = StructureBake(name, definition).GetAwaiter().GetResult();
        // The model's size is four times the definition's height, and never less than 1.
        int size = Math.Max(1, definition.SizeY * 4);
        return new VoxelModel(_gl, baked, size, size * 0.25f);
    }

    /// <summary>The background bake for one script, started on first request and shared by every later one.</summary>
    private Task<VoxelModel.Baked> StructureBake(string name, StructureDefinition definition)
    {
        // The lock makes the first request the only one to start a bake. Every later caller gets
        // the same task.
        lock (_structureBakes)
        {
            if (!_structureBakes.TryGetValue(name, out Task<VoxelModel.Baked> task))
            {
                BuildStyle style = BuildStyle.ForBiome(Biome.Plains);
                _structureBakes[name] = task = Task.Run(() =>
                    BakeHouse(definition, style, GhostPrefab(definition, style), 0));
            }
            return task;
        }
    }

    internal void WarmStructure(string name)
    {
        StructureDefinition definition = StructureLibrary.Find(name);
        // The returned task is not awaited. Warming only starts the bake.
        if (definition != null) StructureBake(name, definition);
    }

    /// <summary>A furnishing asset on the preview stand, fitted into a worldSize box and spun.</summary>
    public bool DrawPreviewFurnishing(ItemDefinition item, Vec3 position, float spin, float worldSize)
    {
        if (item.Category != ItemCategory.Asset)
            return false;

        VoxelModel model = FurnitureModel(item);
        if (model == null) return false;

        UsePalette(null);
        model.DrawWithMatrix(_shader, position, model.FitInBox(worldSize) * Mat4.CreateRotationY(spin));
        return true;
    }

    /// <summary>Worn armour in the same preview stand.</summary>
    public void DrawPreviewArmour(ItemDefinition item, Vec3 position, float spin, float scale, float tilt = 0f)
    {
        VoxelModel model = ResolveItemModel(item) ?? _armourHeld;
        if (model == null)
            return;

        UsePalette(HasForgedShape(item) ? null : item.Visual);
        Mat4 local = model.CentreSolidAndScale(scale) * Mat4.CreateRotationZ(tilt) * Mat4.CreateRotationY(spin);
        model.DrawWithMatrix(_shader, position, local);
    }

    /// <summary>One voxel model on the map, at its spot with the given transform.</summary>
    public void DrawMapModel(VoxelModel model, Vec3 position, Mat4 transform)
    {
        UsePalette(null);
        model.DrawWithMatrix(_shader, position, transform);
    }

    /// <summary>The player's figure on the map, drawn over whatever depth is already there.</summary>
    public void DrawMapPlayer(CharacterState state, Equipment equipment, bool holdingItem)
    {
        UsePalette(null);
        // The depth is cleared so the figure draws over what is already on screen.
        _gl.Clear((uint)Silk.NET.OpenGL.ClearBufferMask.DepthBufferBit);
        _player.Draw(_shader, state, equipment, holdingItem);
    }

    /// <summary>
    /// The player standing on the preview stand with their gear: the held weapon, a shield, the off-hand blade of
    /// a matched pair, or a stowed weapon at rest.
    /// </summary>
    public void DrawPreviewCharacter(Belnozo.Core.Player player, Vec3 spot, float spin)
    {
        using (WeaponRest.Wielded(player.WeaponIdleSeconds))
        {
            Equipment equipment = player.Equipment;
            ItemDefinition mainHand = equipment.MainHand;
            bool stowed = player.WeaponStowed;
            Archetype? heldShape = Shields.IsShield(mainHand) ? null : mainHand?.Archetype;
            CharacterState state = new(spot, spin, 0f, 0f, 0f, false, 0f, SwingStyle.Stab, 0f, false, heldShape,
                                       0f, 0f, 0f, Guns.IsPistol(mainHand), CharacterRig.ChestBulgeOf(equipment, Player.Height),
                                       0f, RidePose.None, 0f, 0f, default(AnimationOverlay), 0f, 0f,
                                       Sheaths.SlotFor(mainHand), stowed, 0f, 1f, false, 0f, Repose.Standing, 0f,
                                       default(SwingCue), false, default(SwimPose), DualPairs.IsBladePair(mainHand), 1f,
                                       Shields.CarriedBy(mainHand) != null);
            _gl.Clear((uint)Silk.NET.OpenGL.ClearBufferMask.DepthBufferBit);
            UsePalette(null);

            // A player in a designed body draws that body's own rig instead.
            DesignedMobRig rig = SkeletonRigOf(player);
            if (rig != null)
            {
                CreatureHold.ShooterState pose = new(spin, 1f, 0f, 0f, false, default(Archetype?), false, 0f, 0f, 0f,
                                                     default(CreatureOverlay), 0f, false, false, 0f, SwingStyle.Stab,
                                                     default(Archetype?), 0f, default(CreatureHold.DrawnWeapon?), 0f,
                                                     default(SwingCue), 1f, 0, 0f);
                rig.Draw(_shader, spot, in pose);
                return;
            }

            // The figure is drawn as holding only a drawn weapon that is not a shield. Shields are
            // drawn separately below.
            _player.Draw(_shader, state, equipment, mainHand != null && !stowed && !Shields.IsShield(mainHand));
            if (stowed)
            {
                DrawStowedWeapon(state, equipment, spot);
                return;
            }
            if (mainHand == null)
                return;

            // Holding a shield: draw it in the hand. Nothing else to draw.
            if (Shields.IsShield(mainHand))
            {
                DrawShield(state, mainHand, equipment, spot);
                return;
            }

            ItemDefinition held = DualPairs.Drawn(mainHand);
            VoxelModel model = ResolveItemModel(held);
            if (model == null)
                return;
            UsePalette(HasForgedShape(held) ? null : held.Visual);

            float itemScale = RangedHold.ItemScaleFor(held);
            Mat4 place = _player.HeldItemTransform(model, state, true, itemScale, CharacterRig.RestStyleFor(mainHand));
            model.DrawWithMatrix(_shader, spot, place);

            // A shield carried alongside the weapon goes in the other hand.
            ItemDefinition shield = Shields.ShieldOf(mainHand);
            if (shield != null)
            {
                DrawShield(state, shield, equipment, spot);
                return;
            }

            // A drawn matched pair: the OTHER blade in the off-hand.
            DualPair pair = mainHand.Pair;
            if (pair != null)
            {
                // The off hand always takes the pair's left blade.
                ItemDefinition offHand = pair.Left;
                VoxelModel offModel = ResolveItemModel(offHand);
                if (offModel != null)
                {
                    UsePalette(HasForgedShape(offHand) ? null : offHand.Visual);
                    offModel.DrawWithMatrix(_shader, spot,
                        _player.OffHandItemTransform(offModel, state, RangedHold.ItemScaleFor(offHand),
                            CharacterRig.PairRestStyle(in state)));
                    UsePalette(null);
                }
            }
        }
    }

    /// <summary>A held shield in the figure's hand; a long enough shield behind the weapon takes the armour-behind
    /// pose.</summary>
    private void DrawShield(CharacterState state, ItemDefinition shield, Equipment equipment, Vec3 at)
    {
        VoxelModel model = ResolveItemModel(shield);
        if (model == null)
            return;

        UsePalette(HasForgedShape(shield) ? null : shield.Visual);
        model.DrawWithMatrix(_shader, at,
            _player.ShieldItemTransform(model.Frame, state, SheathHold.ArmourBehind(equipment, Player.Height)));
        UsePalette(null);
    }

    /// <summary>
    /// The BARE body: what <see cref="DrawPreviewCharacter"/> draws, minus everything worn or held.
    /// </summary>
    public void DrawBareCharacter(CharacterRig rig, Vec3 spot, float spin)
    {
        CharacterState state = new(spot, spin, 0f, 0f, 0f, false, 0f, SwingStyle.Stab, 0f, false, default(Archetype?),
                                   0f, 0f, 0f, false, CharacterRig.ChestBulgeOf(EmptyOutfit, Player.Height), 0f,
                                   RidePose.None, 0f, 0f, default(AnimationOverlay), 0f, 0f, SheathSlot.None, false,
                                   0f, 1f, false, 0f, Repose.Standing, 0f, default(SwingCue), false, default(SwimPose),
                                   false, 1f, false);
        _gl.Clear((uint)Silk.NET.OpenGL.ClearBufferMask.DepthBufferBit);
        UsePalette(null);
        rig.Draw(_shader, state, EmptyOutfit, false);
    }

    /// <summary>The player's own figure.</summary>
    public CharacterRig PlayerRig => _player;

    /// <summary>
    /// The card's eye, and the look the camera takes at it — split out so the card can be checked on plain math
    /// rather than on pixels. `fill` is the share of the frame's half-height the figure spans.
    /// </summary>
    public static Vec3 CardEye(float tall, float tilt) =>
        new(0f, tall * 0.5f + MathF.Sin(tilt) * tall * 8f, MathF.Cos(tilt) * tall * 8f);

    public static Mat4 CardView(float tall, float tilt) =>
        Mat4.CreateLookAt(CardEye(tall, tilt), new Vec3(0f, tall * 0.5f, 0f), Vec3.UnitY);

    public static Mat4 CardProjection(float tall, float fill, float aspect)
    {
        // The fill is clamped to between 0.05 and 1. For example, a fill of 0.5 makes the
        // half-height band equal the figure's full height.
        float half = tall * 0.5f / Math.Clamp(fill, 0.05f, 1f);   // the band the figure must span to fill the frame
        float halfH = half * MathF.Max(0.01f, aspect);
        float near = 0.01f, far = tall * 40f;
        // This is an orthographic projection with no translation on x or y, centred on the look-at
        // point. The z rows map the range from near to far into clip space.
        return new Mat4 { M11 = 1f / halfH, M22 = 1f / half, M33 = -2f / (far - near), M43 = -(far + near) / (far - near), M44 = 1f };
    }

    /// <summary>A standing character-sheet frame. Unlike gameplay drawing, this defines the projection.</summary>
    public void DrawCharacterCard(CharacterRig rig, int px, int py, int pw, int ph, int frameW, int frameH,
                                  float facing, float fill, float tilt)
    {
        // An empty card or frame draws nothing and leaves the viewport alone.
        if (pw <= 0 || ph <= 0 || frameW <= 0 || frameH <= 0) return;
        _gl.Viewport(px, py, (uint)pw, (uint)ph);
        _gl.Enable(Silk.NET.OpenGL.EnableCap.ScissorTest);
        _gl.Scissor(px, py, (uint)pw, (uint)ph);
        _gl.Clear((uint)Silk.NET.OpenGL.ClearBufferMask.DepthBufferBit);     // the sheet's control backdrop stays behind

        float tall = Player.Height;
        Vec3 eye = CardEye(tall, tilt);
        Mat4 view = CardView(tall, tilt);
        Mat4 proj = CardProjection(tall, fill, (float)pw / ph);

        _shader.Use();
        _shader.SetMatrix("uViewProj", view * proj);
        _shader.SetVector3("uCameraPos", eye);
        _shader.SetFloat("uAlpha", 1f);
        FogFrame.None.Apply(_shader);          // no fog on the sheet
        CharacterState state = new(Vec3.Zero, facing, 0f, 0f, 0f, false, 0f, SwingStyle.Stab, 0f, false, default(Archetype?),
                                   0f, 0f, 0f, false, CharacterRig.ChestBulgeOf(EmptyOutfit, Player.Height), 0f,
                                   RidePose.None, 0f, 0f, default(AnimationOverlay), 0f, 0f, SheathSlot.None, false,
                                   0f, 1f, false, 0f, Repose.Standing, 0f, default(SwingCue), false, default(SwimPose),
                                   false, 1f, false);
        UsePalette(null);
        rig.Draw(_shader, state, EmptyOutfit, false);

        _gl.Disable(Silk.NET.OpenGL.EnableCap.ScissorTest);
        // The viewport is set back to the full frame, since the card changed it.
        _gl.Viewport(0, 0, (uint)frameW, (uint)frameH);
    }

    /// <summary>
    /// A preview figure for the character-design studio, wearing its OWN look and hair. Cached per key;
    /// ForgetDesignRig lets go of one when its look closes or changes, so the cache stays bounded.
    /// </summary>
    public CharacterRig DesignRig(string key, IEnumerable<(int X, int Y, int Z, BlockType Block)> cells,
                                  IEnumerable<(int X, int Y, int Z, BlockType Block)> hair = null)
    {
        // A cached rig is returned as it is, so new cells for a known key are ignored until
        // ForgetDesignRig drops it.
        if (_designRigs.TryGetValue(key, out CharacterRig rig))
            return rig;
        CharacterRig built = RigFor(VillagerBodies.FromCells(key, cells, hair));
        _designRigs[key] = built;
        return built;
    }

    public void ForgetDesignRig(string key)
    {
        if (_designRigs.Remove(key, out CharacterRig rig))
            rig.Dispose();     // its GL buffers would otherwise leak
    }

    /// <summary>
    /// The figure for the player's default look: shared, built on first use, never forgotten.
    /// </summary>
    public CharacterRig DefaultLookRig => _defaultLookRig ?? (_defaultLookRig = RigFor(VillagerBodies.DefaultPlayerLook()));

    public bool DrawPreviewVehicle(ItemDefinition item, Vec3 position, float spin, float scale)
    {
        if (item.Category != ItemCategory.Vehicle)
            return false;

        var blueprint = VehicleDatabase.Resolve(item.Vehicle);
        if (blueprint == null)
            return false;

        var rig = VehicleRigFor(blueprint);
        if (rig == null)
            return false;

        UsePalette(null);
        rig.DrawPreview(_shader, position, spin, scale, -0.35f);
        return true;
    }

    /// <summary>
    /// Draw an item straight from a voxel model at a given spot, scale, spin and (optionally) a
    /// colour palette.
    /// </summary>
    public void DrawRawModel(VoxelModel model, Vec3 position, float spin, float scale, float tilt = -0.35f,
                             ItemVisual palette = null, bool aboutSolid = false)
    {
        // aboutSolid centres on the voxels rather than the cube, turning a body about its own centre of mass.
        UsePalette(palette);
        // The model is centred first, then tilted about Z, then spun about Y, so the tilt turns
        // with the spin.
        Mat4 local = (aboutSolid ? model.CentreSolidAndScale(scale) : model.CentreAndScale(scale))
                     * Mat4.CreateRotationZ(tilt) * Mat4.CreateRotationY(spin);
        model.DrawWithMatrix(_shader, position, local);
    }
}
