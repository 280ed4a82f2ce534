using System.Globalization;
using System.Numerics;
using Belnozo.Core;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.Online;
using Belnozo.World.Features;
using Silk.NET.OpenGL;

namespace Belnozo.Rendering;

public sealed partial class SceneRenderer : IDisposable
{
    /// <summary>A two-digit hex alpha as 0..1, or 0.8 when it does not parse.</summary>
    internal static float HexAlpha(ReadOnlySpan<char> s) =>
        int.TryParse(s, System.Globalization.NumberStyles.HexNumber, null, out int v) ? v / 255f : 0.8f;

    internal static bool IsGroundBlock(BlockType block) => (block != BlockType.Air && block != BlockType.Water && block != BlockType.Sand) ? true : false;

    /// <summary>Every lamp's own beam, against whatever the camera sees, in the
    /// first person and the third.</summary>
    void DrawCreatureLamps(FxRenderer fx, Camera camera, EntityManager entities, VoxelWorld world)
    {
        var right = camera.Right;
        var up = Vector3.Normalize(Vector3.Cross(right, camera.Forward));
        // Wall-clock time, never the player's clock.
        float time = Environment.TickCount64 % 1_000_000 / 1000f;
        foreach (var creature in entities.Mobs)
        {
            if (!creature.IsAlive) continue;
            var design = MobRig(creature);
            if (design == null || design.Lamps.Count == 0) continue;
            // Lamps on creatures beyond draw distance are skipped.
            if (Vector3.DistanceSquared(creature.Position, camera.Position)
                > 180f * 180f) continue;
            var figure = CreatureFrameOf(creature, design);
            // Bigness is never below LampSpread, even for a creature drawn tiny.
            float bigness = MathF.Max(LampSpread, figure.State.VisualScale);
            // The hash's low byte gives each creature its own flicker phase, so lamps nearby do
            // not pulse together; flicker stays within 0.86 to 1.
            float flicker = 0.93f + 0.07f * MathF.Sin(time * 11f + (creature.GetHashCode() & 0xFF) * 0.37f);
            foreach (var bow in design.Lamps)
            {
                // The lamp's socket and aim come from the rig.
                var (from, dir) = design.OnTrunk(figure.Position, figure.State, bow, LampAim);
                const float step = 0.5f;
                float reach = LampReach * bigness;
                // The beam runs until it meets the world, no further than its reach.
                Vector3? hit = null;
                bool floorHit = false;
                // Marching starts one block out from the socket in half-block steps, so a wall
                // closer than one block is never found and a solid block thinner than a step can
                // be passed through.
                for (float s = 1f; s <= reach; s += step)
                {
                    var p = from + dir * s;
                    int hx = (int)MathF.Floor(p.X), hy = (int)MathF.Floor(p.Y), hz = (int)MathF.Floor(p.Z);
                    if (Blocks.IsSolid(world.GetBlock(hx, hy, hz)))
                    {
                        // A hit counts as floor only when the block above is open and the beam
                        // points down more steeply than -0.15 in Y; the spot then sits 0.06 above
                        // the top face so it does not fight the block's own surface.
                        floorHit = !Blocks.IsSolid(world.GetBlock(hx, hy + 1, hz)) && dir.Y < -0.15f;
                        // Any other hit backs off 0.6 of a step (0.3) along the beam, leaving the
                        // end just short of the block it struck.
                        hit = floorHit ? new Vector3(p.X, hy + 1f + 0.06f, p.Z) : from + dir * (s - step * 0.6f);
                        break;
                    }
                }
                float length = hit is { } h ? Vector3.Distance(from, h) : reach;
                var end = hit ?? from + dir * reach;
                float halfWidth = 0.35f * bigness;
                // The beam widens with length: at reach 10 with LampSpread 0.1 and bigness 1, the
                // far half-width is 0.35 + 1 = 1.35.
                float growth = halfWidth + LampSpread * length;
                var toEye = camera.Position - (from + end) * 0.5f;
                toEye = toEye.LengthSquared() > 1e-6f ? Vector3.Normalize(toEye) : -camera.Forward;
                float across = Vector3.Dot(dir, toEye);
                // Facing is the sine of the angle between beam and eye line: 1 side-on, 0 end-on,
                // so a beam seen down its axis fades out instead of collapsing to a bright sliver.
                float facing = MathF.Sqrt(MathF.Max(0f, 1f - across * across));
                var side = Vector3.Cross(dir, toEye);
                // When the beam points straight at the eye the cross product vanishes; the
                // camera's right stands in so the quads keep a width.
                side = side.LengthSquared() > 1e-6f ? Vector3.Normalize(side) : right;
                // Bright at the lamp, fading along the beam and when seen end-on.
                var hot = new Vector4(1f, 0.94f, 0.76f, 0.26f * flicker * facing);
                var rim = new Vector4(1f, 0.9f, 0.68f, 0.05f * facing);
                // Two quads, fading to nothing at their outer edges.
                var topCore = hot; topCore.W = 0f;
                fx.Quad(
                    from, from + side * halfWidth,
                    end + side * growth, end,
                    hot, topCore, topCore, rim);
                fx.Quad(
                    from, from - side * halfWidth,
                    end - side * growth, end,
                    hot, topCore, topCore, rim);
                if (hit is Vector3 landed)
                {
                    // A floor spot lies flat in the X–Z plane; a wall hit faces the camera
                    // instead.
                    var floorSide = floorHit ? Vector3.UnitX : right;
                    var floorUp = floorHit ? Vector3.UnitZ : up;
                    float spanAlongFloor = growth * 1.35f + 1f;
                    fx.Glow(landed, floorSide, floorUp, spanAlongFloor,
                        new Vector4(1f, 0.93f, 0.72f, 0.4f * flicker), 18);
                    fx.Glow(landed, floorSide, floorUp, spanAlongFloor * 0.45f,
                        new Vector4(1f, 0.97f, 0.85f, 0.32f * flicker), 14);
                }
                // Cubing the alignment keeps the extra halo faint until the lamp points almost
                // straight at the viewer.
                float aimed = MathF.Pow(MathF.Max(0f, across), 3f);
                // The lamp itself, with a brighter halo when it points at the viewer.
                fx.Glow(from, right, up, 1.3f * bigness, new Vector4(1f, 0.96f, 0.82f, 0.8f * flicker), 14);
                fx.Glow(from, right, up, 3.2f * bigness, new Vector4(1f, 0.9f, 0.65f, 0.22f * flicker), 16);
                if (aimed > 0.01f)
                    fx.Glow(from, right, up, 5f * bigness,
                        new Vector4(1f, 0.92f, 0.72f, 0.3f * aimed * flicker), 18);
            }
        }
    }

    /// <summary>True where a world loot spot is present.</summary>
    bool IsLootAt(Vector3 position)
    {
        foreach (var (lootPosition, _) in LootSpots)
        {
            // Positions must match exactly; a spot even slightly moved does not count.
            if (lootPosition == position)
                return true;
        }
        return false;
    }
    void DrawLootGlow(FxRenderer fx, Camera camera)
    {
        if (LootSpots.Count == 0) return;
        float time = Environment.TickCount64 % 1_000_000 / 1000f;
        var right = camera.Right;
        var up = Vector3.Normalize(Vector3.Cross(right, camera.Forward));
        foreach (var (position, amount) in LootSpots)
        {
            if (Vector3.DistanceSquared(position, camera.Position) > 48 * 48)
                continue;
            // A stable phase per spot, from its own coordinates — not the index
            // in the pile, which is settled by the order the peers came back in.
            float phase = position.X * 12.9898f + position.Z * 78.233f + position.Y * 37.719f;
            float pulse = 0.5f + 0.5f * MathF.Sin(time * 1.3f + phase);
            fx.Glow(position + new Vector3(0f, amount * 0.5f, 0f), right, up,
                1.5f + 0.25f * amount, new Vector4(1f, 0.64f, 0.26f, 0.13f + 0.05f * pulse), 12);
            // Four upright ribbons rising from the spot, brightest at the foot.
            var peak = position + new Vector3(0f, amount * 0.85f, 0f);
            for (int s = 0; s < 4; s++)
            {
                float theta = s * MathF.PI * 0.5f + phase + time * 0.12f;
                float lean = 0.28f + 0.1f * MathF.Sin(time * 0.7f + s * 1.9f);
                var axis = Vector3.Normalize(new Vector3(
                    MathF.Cos(theta) * lean, 1f, MathF.Sin(theta) * lean));
                float half = (1.5f + 0.35f * amount)
                    * (0.85f + 0.2f * MathF.Sin(time * 1.1f + s * 2.3f + phase));
                // Each ribbon turns about its own axis toward the camera, so it shows its face
                // from any side.
                var view = Vector3.Normalize(Vector3.Cross(axis, camera.Forward));
                var far = peak + axis * half;
                float ribbon = 0.1f + 0.05f * MathF.Sin(time * 0.9f + s * 1.3f);
                fx.Quad(
                    peak - view * 0.05f, peak + view * 0.05f, far + view * ribbon * 3.6f, far - view * ribbon * 3.6f,
                    new Vector4(1f, 0.82f, 0.4f, 0.2f), new Vector4(1f, 0.82f, 0.4f, 0.2f),
                    new Vector4(1f, 0.75f, 0.35f, 0f), new Vector4(1f, 0.75f, 0.35f, 0f));
            }
            // Twinkling motes circling above the spot.
            for (int p = 0; p < 5; p++)
            {
                float seed = phase * 0.37f + p * 2.399f;
                float period = 0.28f + 0.05f * p;
                float clock = time * period + seed;
                var drift = new Vector3(
                    MathF.Cos(clock) * (0.55f + 0.1f * p), amount + 0.35f + 0.18f * p
                    + 0.2f * MathF.Sin(time * 0.6f + seed * 1.7f),
                    MathF.Sin(clock * 0.9f + p) * (0.55f + 0.1f * p));
                float twinkle = MathF.Sin(time * (1.9f + 0.37f * p) + seed * 3f);
                // Cubing the positive half of the sine gives short sharp twinkles; the negative
                // half is clamped to dark, leaving each mote at 0.12 brightness most of the time.
                twinkle = twinkle > 0f ? twinkle * twinkle * twinkle : 0f;
                float brightness = 0.12f + 0.88f * twinkle;
                fx.Cube(position + drift, 0.04f, new Vector4(1f, 0.93f, 0.5f, brightness));
                fx.Glow(position + drift, right, up, 0.2f, new Vector4(1f, 0.85f, 0.35f, 0.4f * brightness), 8);
            }
        }
    }

        /// <summary>How many distinct remote bodies are built. Tests count these:
        /// a good build changing must not build every remote again.</summary>
        internal int RemoteBodiesBuilt => _remoteFigures?.Count ?? 0;

        /// <summary>A serpent piece's model matrix: pivot, scale, pitch, then heading.</summary>
        internal static Matrix4x4 SerpentPieceMatrix(VoxelModel model, float scale, float pitch, float heading)
            => Matrix4x4.CreateTranslation(-model.LocalPivot) * Matrix4x4.CreateScale(model.Scale * scale)
             * Matrix4x4.CreateRotationZ(pitch) * Matrix4x4.CreateRotationY(-heading);

        void DrawSerpent(
            ShaderProgram shader, VoxelWorld world, Mob mob, SerpentBody body, VoxelModel head)
        {
            var piece = body.Ready
                ? body.Head
                : new SerpentBody.Piece(mob.VisualFeet, mob.Facing, 0f, 1f, 0f, mob.VisualFeet, false);
            float scale = mob.VisualScale * FitToKind(mob, head.WorldHeight);
            // Without a world, as in a shadow pass, no light override is set.
            if (world != null)
                SetLightOverride(world, piece.Feet + new Vector3(0f, mob.Kind.Height * 0.5f, 0f),
                    SerpentGlow);
            head.DrawWithMatrix(shader, piece.Feet, SerpentPieceMatrix(head, scale, piece.Pitch, piece.Heading));
            DrawSerpentBody(shader, world, mob, body);
        }

        void DrawSerpentBody(ShaderProgram shader, VoxelWorld world, Mob mob, SerpentBody body)
        {
            var plan = body.Plan;
            _designedMobs.TryGetValue(plan.SegmentDesign, out var segment);
            _designedMobs.TryGetValue(plan.TailDesign, out var tail);
            var pieces = body.Pieces;
            for (int i = 0; i < pieces.Count; i++)
            {
                var piece = pieces[i];
                // A piece whose design is not loaded is skipped, not drawn in another shape.
                var model = piece.Tail ? tail : segment;
                if (model == null) continue;
                if (world != null)
                {
                    // Each piece moves with its own key, so pieces are not blurred as if they
                    // shared one motion.
                    MoveWith(body.MotionKey(i), piece.Feet);
                    SetLightOverride(world, piece.Centre, SerpentGlow);
                }
                model.DrawWithMatrix(shader, piece.Feet, SerpentPieceMatrix(model, piece.Scale, piece.Pitch, piece.Heading));
            }
        }

        // ---- Traps ------------------------------------------------------------
        /// <summary>The placed traps to draw; null when there are none.</summary>
        public TrapScene? Traps { get; set; }

        object[] MotionKeysOf(PlacedTrap trap)
            => _trapMotionKeys.TryGetValue(trap, out var keys)
                ? keys
                : _trapMotionKeys[trap] = new object[] { new(), new(), new(), new() };

        /// <summary>Every trap inside <see cref="TrapDrawRadius"/>, nearest first,
        /// by the distance from the eye to the box its parts sweep.</summary>
        List<PlacedTrap> TrapsInView(TrapScene scene, Vector3 eye)
            => scene.Traps.All
                .Select(t => new
                {
                    Trap = t,
                    Distance = Vector3.Distance(
                        Vector3.Clamp(eye, t.SweepMin, t.SweepMax), eye),
                })
                .Where(t => t.Distance <= TrapDrawRadius)
                .OrderBy(t => t.Distance)
                .Select(t => t.Trap).ToList();

        void DrawTraps(VoxelWorld world, Vector3 eye, float cullRadius)
        {
            TrapScene? scene = Traps;
            if (scene == null || scene.Traps.All.Count == 0) return;
            // Traps are drawn nearest first, so this frame's upload budget goes
            // to the nearest ones.
            _propUploadBudget = 3;
            // Compared by reference: only a new collection object counts as a new trap set.
            if (_trapMotionOwner != scene.Traps)
            {
                // A new trap set: the old motion keys belong to traps that are gone.
                _trapMotionKeys.Clear();
                _trapMotionOwner = scene.Traps;
            }
            foreach (var trap in TrapsInView(scene, eye))
            {
                // The caller's cull radius may be tighter than TrapDrawRadius, so traps within
                // draw range can still be culled here.
                if (Vector3.Distance(
                    Vector3.Clamp(eye, trap.SweepMin, trap.SweepMax), eye) > cullRadius)
                    continue;
                var state = TrapPose.StateAt(trap, scene.Clock, scene.DayLength);
                var parts = TrapPose.Parts(trap, state);
                var motionKeys = MotionKeysOf(trap);
                for (int i = 0; i < parts.Count; i++)
                {
                    var part = parts[i];
                    if (part.Box is not { } box) continue;
                    var model = PropModel(part.Asset, false);
                    if (model == null) continue;
                    // The pose was composed about the centre of the box and the
                    // pivot lands wherever the mesh put it, so this matrix puts
                    // both at their true places.
                    bool blade = part.Asset is "trap_axe_arm" or "trap_axe_blade"
                        or "trap_crusher" or "trap_piston";
                    var (min, max) = blade ? part.WorldBounds() : default;
                    MoveWith(blade ? motionKeys[Math.Min(i, motionKeys.Length - 1)] : null, blade ? (min + max) * 0.5f : default);
                    // A prop gives no light of its own; it is lit by the world
                    // just above it.
                    SetLightOverride(world, part.World + new Vector3(0f, 1f, 0f), 0f);
                    model.DrawWithMatrix(_shader, part.World, Matrix4x4.CreateTranslation(-model.LocalPivot)
                        * part.Pose);
                }
            }
            // Clears the motion key so later draws are not blurred as if they belonged to the last
            // trap.
            MoveWith(null, default);
            // DrawWithMatrix leaves the model matrix set to its model; the next
            // thing on this pass is untransformed, so say so.
            _shader.SetMatrix("uModel", Matrix4x4.Identity);
        }

        void DrawTrapEffects(Camera camera, float time)
        {
            TrapScene? scene = Traps;
            if (scene == null || scene.Traps.All.Count == 0) return;
            _trapCubesLeft = TrapCubeBudget;
            // Budgets reset each frame and are spent nearest first, so far geysers lose detail
            // before near ones.
            _trapGlowsLeft = 40;
            // While a model is missing, every trap part without one is drawn
            // as a plain box stand-in.
            bool standIn = !TrapPose.AllModelsPresent();
            foreach (var trap in TrapsInView(scene, camera.Position))
            {
                var state = TrapPose.StateAt(trap, scene.Clock, scene.DayLength);
                if (trap.Kind == TrapKind.Geyser)
                    DrawGeyserFire(trap, state, time, GeyserDetail(Vector3.Distance(
                        Vector3.Clamp(camera.Position, trap.SweepMin, trap.SweepMax),
                        camera.Position)));
                if (!standIn) continue;
                foreach (var part in TrapPose.Parts(trap, state))
                    if (part.Box == null)
                    {
                        var s = part.Stand;
                        _fx.Box(s.Centre, s.Forward, s.Up, s.HalfLength, s.HalfWidth, s.HalfThick,
                            StandInColour(part.Asset));
                    }
            }
        }

        static Vector4 StandInColour(string asset) => asset switch
        {
            "trap_axe_blade" => new Vector4(0.62f, 0.64f, 0.7f, 1f),
            "trap_crusher" => new Vector4(0.16f, 0.18f, 0.26f, 1f),
            "trap_vent" => new Vector4(0.9f, 0.35f, 0.1f, 1f),
            _ => new Vector4(0.3f, 0.3f, 0.34f, 1f),
        };

        /// <summary>Full detail near the trap, falling linearly to 0.3 further
        /// away, so there is no hard edge to stand at.</summary>
        internal static float GeyserDetail(float distance)
            => Math.Clamp(1.25f - distance / LootGlowRadius, 0.3f, 1f);

        void DrawGeyserFire(PlacedTrap trap, in TrapState state, float time, float detail = 1f)
        {
            double cycle = state.Cycle;
            var stage = TrapLaw.GeyserStageAt(cycle);
            if (stage == GeyserStage.Idle) return;
            float width = trap.Width;
            // The mouth sits half a block above the anchor.
            var mouth = trap.Anchor + new Vector3(0f, 0.5f, 0f);
            // A mouth that has not erupted yet is a spit of sparks, not a plume.
            if (stage == GeyserStage.Sputter)
            {
                // Maps the sputter window, cycle 0.55 to 0.7, onto 0 to 1; e.g. cycle 0.625 gives
                // 0.5 and 4 holes.
                float intensity = (float)((cycle - 0.55) / (0.7 - 0.55));
                int holes = 2 + (int)(intensity * 4);
                // Each hole needs room for three cubes, and stops while more than 8 remain,
                // leaving spare for the sparks below.
                for (int i = 0; i < holes && _trapCubesLeft > 8; i++)
                {
                    float around = Hash(trap.Anchor, i) * MathF.Tau;
                    float ring = (0.2f + 0.6f * Hash(trap.Anchor, i + 40)) * width * 0.5f;
                    FlameAt(mouth + new Vector3(MathF.Cos(around) * ring, 0f,
                        MathF.Sin(around) * ring), time, 0.55f + 0.7f * intensity, 3);
                    _trapCubesLeft -= 3;
                }
                for (int i = 0; i < 7 && _trapCubesLeft > 0; i++)
                {
                    float rise = (time * (0.9f + 0.4f * Hash(trap.Anchor, i + 7))
                        + Hash(trap.Anchor, i + 70) * 5f) % 1f;
                    float around = Hash(trap.Anchor, i + 90) * MathF.Tau;
                    float far = Hash(trap.Anchor, i + 120) * width * 0.4f;
                    var at = mouth + new Vector3(MathF.Cos(around) * far, rise * (1.5f + 3.5f * intensity),
                        MathF.Sin(around) * far);
                    _fx.Cube(at, 0.05f, new Vector4(1f, 0.85f, 0.35f, 1f - rise));
                    _trapCubesLeft--;
                }
                // The decrement happens even when the budget is spent, so the count can go below
                // zero; only a positive value adds a glow.
                if (_trapGlowsLeft-- > 0)
                    ExtraGlows.Add((mouth + new Vector3(0f, 0.4f, 0f), width * (0.7f + 0.5f * intensity),
                        new Vector4(1f, 0.5f, 0.12f, 0.18f + 0.3f * intensity)));
                return;
            }
            float height = state.Column;
            float plume = trap.Length * height;
            // Plumes shorter than 0.3 blocks are not drawn at all.
            if (plume < 0.3f) return;
            // The cube count grows with the plume's size, within the frame's
            // budget and the detail for its distance.
            int cap = Math.Min(TrapCubesPerGeyser, Math.Min(_trapCubesLeft,
                (int)(Math.Clamp((int)(width * plume * 1.4f), 18, TrapCubesPerGeyser)
                    * detail)));
            float area = width * 0.42f;
            // Wider mouths get bigger cubes, within limits.
            float scale = Math.Clamp(width / 3f, 0.8f, 2f);
            for (int i = 0; i < cap; i++)
            {
                float seed = Hash(trap.Anchor, i);
                // Each cube rises at its own speed from its own start, and its phase sets both
                // height and colour: deep red at the mouth to pale yellow at the top.
                float phase = (time * (1.1f + 0.9f * seed) + seed * 11f) % 1f;
                float progress = phase * plume;
                float ringX = (Hash(trap.Anchor, i + 200) - 0.5f) * 2f * area;
                float ringZ = (Hash(trap.Anchor, i + 300) - 0.5f) * 2f * area;
                float drift = 0.18f * scale;
                float wobbleX = MathF.Sin(time * 5.3f + seed * 29f + progress * 1.7f) * drift;
                float wobbleZ = MathF.Cos(time * 4.1f + seed * 13f + progress * 1.7f) * drift;
                // Cubes shrink as they rise, from 0.34 to 0.14 times the width scale.
                float size = (0.34f - 0.2f * phase) * scale;
                var colour = phase < 0.4f
                    ? Vector3.Lerp(new Vector3(0.95f, 0.22f, 0.05f), new Vector3(1f, 0.5f, 0.1f), phase / 0.4f)
                    : Vector3.Lerp(new Vector3(1f, 0.5f, 0.1f), new Vector3(1f, 0.9f, 0.4f), (phase - 0.4f) / 0.6f);
                _fx.Cube(mouth + new Vector3(ringX + wobbleX, progress, ringZ + wobbleZ), size,
                    new Vector4(colour, 0.9f * (1f - phase * phase) * (0.4f + 0.6f * height)));
            }
            _trapCubesLeft -= cap;
            // A few wide, faint cubes up the column.
            int smoke = Math.Min(5, _trapCubesLeft);
            for (int i = 0; i < smoke; i++)
            {
                float rise = 0.75f + 0.25f * MathF.Sin(time * 11f + i * 2.1f);
                _fx.Cube(mouth + new Vector3(0f, (i + 0.5f) * plume / 5f, 0f),
                    width * 0.36f * rise,
                    new Vector4(1f, 0.45f + 0.1f * i, 0.12f, 0.17f * height));
            }
            _trapCubesLeft -= smoke;
            if (_trapGlowsLeft-- > 0)
                ExtraGlows.Add((mouth + new Vector3(0f, 0.5f, 0f), width * 1.5f,
                    new Vector4(1f, 0.5f, 0.12f, 0.7f * height)));
            // Softer glows up the column, while the frame's glow budget lasts.
            for (int i = 1; i <= 3 && _trapGlowsLeft-- > 0; i++)
                ExtraGlows.Add((mouth + new Vector3(0f, plume * i / 3f - 0.3f, 0f),
                    width * (1.1f - 0.1f * i),
                    new Vector4(1f, 0.6f - 0.08f * i, 0.18f, 0.32f * height)));
        }

    static readonly Equipment EmptyOutfit = new Equipment();
    public static readonly float GroundLootDrawRadius = WorldScale.ToVoxels(64f);
    static readonly float WakeDrawRadius = WorldScale.ToVoxels(90f);
    static readonly Vector4 Foam = new Vector4(0.93f, 0.97f, 1f, 1f);
    static readonly float FlameDrawRadius = WorldScale.ToVoxels(56f);
    internal static readonly Vector3 FarmGhostGreen = new Vector3(0.18f, 0.95f, 0.3f);
    internal static readonly Vector3 FarmGhostRed = new Vector3(1f, 0.16f, 0.1f);
    static readonly Vector3 LampAim = Vector3.Normalize(new Vector3(1f, -0.75f, 0f));
    static readonly ItemDefinition HammerTool = TradeJobs.ToolOf(JobTrade.Weaponsmith);
    static readonly ItemDefinition SawTool = TradeJobs.ToolOf(JobTrade.Carpenter);

    bool IsUnseenSaleSign((int, int, int, int, int) key) => !_saleSignsSeen.Contains(key);

    internal static bool IsOpaqueBlock(BlockType block) => block is not (BlockType.Air or BlockType.Water
        or BlockType.Glass or BlockType.Clip or BlockType.Glow);
}
