using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using Belnozo.Core.WorldBoss;
using Belnozo.Items;
using Belnozo.World;
using Silk.NET.OpenGL;
using GLc = Silk.NET.OpenGL.GLEnum;

namespace Belnozo.Rendering;

/// <summary>The world boss drawn where the printer put it, from one print. The living body
/// and the weak points stand apart: the bone and the eye burn even in the dark, because a
/// thing underground should be the brightest thing that can be seen in it.</summary>
public sealed class WorldBossRig : IDisposable
{
    /// <summary>A face mask is the model's cells plus this many model cells back along the
    /// clip normal: deep enough for the hull to read as one piece against the mask's own gap,
    /// shallow enough that it does not stop the carved socket going all the way through to the
    /// living body.</summary>
    public const int HeadOverlapCells = 4;

    /// <summary>How far, in model cells per detail step, a lit cell may lie from a weak point
    /// and still answer to it.</summary>
    public const float BaseFaceReach = 14f;

    /// <summary>Belnozo turns 90° about its Y above the player; the canvas file format is
    /// Byte Blocks' <c>(x, z, y)</c>. These carry a direction between the two, cut with
    /// <c>CreatureHold</c> and read 16-wide.</summary>
    static readonly Matrix4x4 ToModel = TentacleChain.CanvasToModel;
    /// <summary>
    /// Falls back to identity when ToModel cannot be inverted, so a singular canvas transform draws
    /// limbs unconverted rather than throwing at type load.
    /// </summary>
    static readonly Matrix4x4 FromModel = Matrix4x4.Invert(ToModel, out var inv) ? inv : Matrix4x4.Identity;

    readonly Matrix4x4[] _pose;
    readonly VoxelModel _body;
    readonly VoxelModel _veins;

    public WorldBossFrame Frame { get; }

    /// <summary>The models joint to joint, each carrying how it bends. A tentacle is no longer
    /// one cell wide: it is cut into its own two-wide chain, and what Byte Blocks' chain adds
    /// by riding <c>wiggle * length²</c> along its own grid becomes pure translation between
    /// rigid models. Each limb's <see cref="TentacleChain"/> is the one Byte Blocks builds.</summary>
    readonly List<Limb> _limbs = new();

    /// <summary>The ends of the hull that sit apart from the body. Baked whole, so a head in
    /// the middle of the hull costs nothing beyond the face masks it can carry.</summary>
    readonly List<(int Face, VoxelModel Model)> _heads = new();

    /// <summary>The part of each head that answers to its focused face, and that part alone.</summary>
    readonly Dictionary<int, VoxelModel> _faces = new();

    /// <summary>The live cells of a head that answers to no face at all: the skull around the
    /// socket and the throat that reaches the body. An eye only ever occupies a position that
    /// some face probes, so what is left here is inert by construction, and under a slow
    /// metabolic feed there is no run of idle ticks to carve the slack away. These lived
    /// inside <see cref="_faces"/> and were lit as one hull; now the hull is theirs.</summary>
    readonly Dictionary<int, VoxelModel> _offHead = new();

    /// <summary>The materials that carry their own glow instead of being drawn as living body.</summary>
    public static bool Lit(MobMaterial material) => material is
        MobMaterial.Bone or MobMaterial.Eye or MobMaterial.Crystal or MobMaterial.Moon;

    public WorldBossRig(GL gl, MobBlueprint print, bool heads = false)
    {
        Frame = new WorldBossFrame(print, heads);

        // Four kinds of material, four baked models. Each is a dimmer glow over one baked
        // block face: brightest at the eye's own cell and running down through the socket.
        var living = new List<MobCellData>();
        var lit = new List<MobCellData>();
        // Every cell goes to exactly one list. Lit cells feed the face, off-head and vein models
        // below, and living cells feed the body, heads and limbs.
        foreach (var c in print.Cells) (Lit(c.Material) ? lit : living).Add(c);

        // The head comes off before the limbs are cut, and out of Frame.Cells rather than
        // out of the blueprint: the blueprint still carries the neck, and that neck is what
        // the head has to overlap the hull by. Veins and gills stay with the limbs they ride.
        var parts = MobParts.Split(new MobBlueprint
        {
            Cells = living, Joints = print.Joints, Feet = print.Feet, Hands = print.Hands, Detail = Frame.Detail,
        });
        var tall = Frame.UnitsTall;
        var body = parts[0].Cells;
        {
            if (Frame.HeadCells.Count > 0)
            {
                var skull = new List<MobCellData>();
                var headParts = new Dictionary<int, List<MobCellData>>();
                foreach (var c in body)
                {
                    if (Frame.HeadCells.TryGetValue((c.X, c.Y, c.S), out var face))
                        (headParts.TryGetValue(face, out var part) ? part : headParts[face] = new()).Add(c);
                    else
                        skull.Add(c);
                }

                // What a head is spliced into: the body that stays once every head is off,
                // not the heads beside it. The neck is only needed down to the column it came
                // off, which a walk a handful of cells deep has already met.
                var hull = skull.ToDictionary(c => (c.X, c.Y, c.S));
                // Ordered by face index so heads are baked and drawn in the same order on every
                // run, whatever order the dictionary hands them out in.
                foreach (var (face, cells) in headParts.OrderBy(p => p.Key))
                {
                    // One baked model a head: the hull that has to reach back to the body is
                    // moved once, here, not on every transform the pose applies afterwards.
                    var overlap = NeckOverlap(cells, hull, HeadOverlapCells * Frame.Detail);
                    // The overlap cells are also left in the skull, so they are baked twice: once
                    // into the body and once into this head.
                    _heads.Add((face, Build(gl,
                        [.. cells, .. overlap], tall, Frame.Detail)));
                }
                // From here the body model holds only cells that answer to no head, so a head cell
                // is never drawn both in its head and in the body.
                body = skull;
            }
            // A print with no body cells left leaves _body null; Draw and Dispose both skip a null
            // model.
            _body = body.Count > 0 ? Build(gl, body, tall, Frame.Detail) : null;
        }

        // Memory, not a fourth channel: everything a head overlaps a limb by, and what hangs
        // in the chain from it. A head is the _body.Overlay additive pass reading where no
        // vein or faceLit cell looked, which is exactly how a gill blows out against the hull.
        // The cell set once, not per cell: the overlap has to read `Items.Contains` a thousand
        // times, and each of those calls would otherwise project the whole list again.
        var filled = new HashSet<(int, int, int)>(living.Select(c => (c.X, c.Y, c.S)));

        // Centred over the model's live cells. The spawn anchor already names a cell centre;
        // the limb filter recentres to that point, so a mid-air anchor drags the span off the
        // hull and used to empty the pose for ever. Where the bones are cut is elsewhere:
        // what a clip loses reads as the occlusion gap.
        var centre = MobDesign.ChunkCellOf(
            64 * Frame.Detail / 2, 0,
            16 * Frame.Detail).Item3;
        var maxLinks = 1;
        foreach (var part in parts.Skip(1))
        {
            // An empty part gets no Limb at all, so Side, Order and the pose buffer only ever see
            // limbs with cells.
            if (part.Cells.Count == 0) continue;
            var joint = CreatureHold.CellCentre(part.PivotX, part.PivotY, part.PivotS);

            // A chain a single cell thick is one path through its own cells. Not anywhere
            // near wide enough for a gripper to close on: the very feature a hand is for.
            // The span test sits in the Byte Blocks adapter, in the bounds an importer is
            // stuck with. Here, fill in a hole through the limb proper hangs in, for both of
            // the displays' grids, so the hold reaches for the side.
            var chain = TentacleChain.Cut(part, (x, y, s) => filled.Contains((x, y, s)), Frame.Detail);
            var models = chain.Links.Select(l =>
            {
                var cells = l.Cells;
                var overlap = l.Overlap;
                return Build(gl, [.. cells, .. overlap], tall, Frame.Detail);
            }).ToArray();
            // Starts from 1, so the shared pose buffer is never empty even when there are no
            // limbs.
            maxLinks = Math.Max(maxLinks, models.Length);
            // Sign of the joint's Z against the centre: -1, 0 or 1. A joint exactly on the centre
            // gets 0, which zeroes the side term of its sway.
            _limbs.Add(new Limb(models, chain, part.Kind, joint, part.Order, MathF.Sign(joint.Z - centre)));
        }
        // One buffer sized to the longest chain and reused by every limb in Draw; each limb only
        // ever reads the first Links.Length entries.
        _pose = new Matrix4x4[maxLinks];

        // A target's overlay wants to reach every leftover cell that answers to it, and must
        // not reach any cell that answers to another target. Nearest target wins, by
        // construction, so the two sets partition.
        var regions = new Dictionary<int, List<MobCellData>>();
        var chained = new List<MobCellData>();
        foreach (var c in lit)
        {
            var local = Frame.LocalOf(c.X, c.Y, c.S);
            var face = -1;
            // The reach grows with detail: at detail 2 a lit cell within 28 model cells of a weak
            // point can answer to it. A strict less-than means a cell exactly at the reach goes to
            // the veins, and on a tie the lower index keeps the cell.
            var best = BaseFaceReach * Frame.Detail;
            for (var i = 0; i < Frame.WeakPoints.Count; i++)
            {
                var d = Vector3.Distance(local, Frame.WeakPoints[i]);
                if (d < best) { best = d; face = i; }
            }
            // A cell nothing probes is an idle gill or a tether: the separable vein,
            // drawn by the shader at the vein rate.
            if (face < 0) chained.Add(c);
            else (regions.TryGetValue(face, out var region) ? region : regions[face] = new()).Add(c);
        }
        foreach (var (face, cells) in regions)
        {
            // Only a head answers here, and only its eye cells: an eye only ever occupies a
            // position some face probes, the whole of its model is opaque, and the face
            // answers over OVERLAY only for materials open to the sky. What is left of a
            // head is a skull and a throat, lit as everything else is and therefore lit at
            // the body's rate. What it read at instead was the NIGHT run at the MOON rate:
            // 0.07 where the dusk it was printed in reads 0.75, which is not a dimmer eye,
            // it is an unlit skull. And a non-head target has no carved socket and no
            // distance term to prove the race lit its own eye over the wrong glow, so its
            // lit cells are left to the body wholesale. No glow table attached means the
            // body's own terms.
            var part = cells.Where(c => Frame.HeadCells.TryGetValue((c.X, c.Y, c.S), out var f) && f == face).ToList();
            var stray = cells.Where(c => !Frame.HeadCells.TryGetValue((c.X, c.Y, c.S), out var f) || f != face).ToList();
            if (part.Count > 0)
                _faces[face] = Build(gl, part, tall, Frame.Detail);
            if (stray.Count > 0)
                _offHead[face] = Build(gl, stray, tall, Frame.Detail);
        }
        _veins = chained.Count > 0 ? Build(gl, chained, tall, Frame.Detail) : null;
    }

    /// <summary>The only stretch of the hull a head shares with something that is not that
    /// head: walk <paramref name="depth"/> cells back along every one of the six clip
    /// normals and keep what the body holds. Three faces longer than four and the skull's
    /// two faces are 32 deep to the shortest part's 16, so the overlap took over: it was
    /// baked into the mask and carved along with it, and every surviving cell then answered
    /// <c>AnyFaceAt</c>, so the masked-face race fell through to plain OVERLAY over the whole
    /// model at once.</summary>
    static List<MobCellData> NeckOverlap(List<MobCellData> head,
        Dictionary<(int X, int Y, int S), MobCellData> body, int depth)
    {
        (int x, int y, int s)[] steps =
        [
            (1, 0, 0), (-1, 0, 0),
            (0, 1, 0), (0, -1, 0),
            (0, 0, 1), (0, 0, -1),
        ];
        var seen = new HashSet<(int, int, int)>();
        var set = head.Select(c => (c.X, c.Y, c.S)).ToList();
        // Breadth-first walk, one ring per step: stops after depth rings or as soon as a ring
        // finds no new body cells. Only body cells are ever added, so the head's own cells never
        // enter the result.
        for (var d = 0; d < depth && set.Count > 0; d++)
        {
            var next = new List<(int, int, int)>();
            foreach (var (x, y, s) in set)
                foreach (var (dx, dy, ds) in steps)
                {
                    var cell = (x + dx, y + dy, s + ds);
                    // seen.Add doubles as the visited check, so a cell reached from two head cells
                    // in the same ring is kept once and never walked again.
                    if (body.ContainsKey(cell) && seen.Add(cell)) next.Add(cell);
                }
            set = next;
        }
        // Each kept cell is looked up in the body, so the overlap carries the body's material, not
        // the head's. With depth 4 and detail 2 the walk reaches 8 cells into the hull.
        return seen.Select(c => body[c]).ToList();
    }

    static VoxelModel Build(GL gl, List<MobCellData> cells, int tall, int detail)
        => new(gl, Bake(cells, detail), tall, tall);

    internal static VoxelModel.Baked Bake(IEnumerable<MobCellData> cells, int detail)
    {
        var chunks = MobDesign.ModelChunks(detail);
        return VoxelModel.Bake(canvas =>
        {
            foreach (var c in cells)
            {
                var (x, y, s) = MobDesign.ChunkCellOf(c.X, c.Y, c.S);
                canvas.Set(x, y, s, MobDesign.BlockOf(c.Material));
            }
        }, chunks.X, chunks.Y, chunks.Z);
    }

    /// <summary>Emissive blocks carry their own level in the calm span above <see
    /// cref="World.BlockType.SolidCount"/>: all. Lit only ever writes the two lit glows and
    /// restores those two entries, so one ivory bone print driving the bone AND the eye put
    /// every skull on a green eye-glow the player never printed, for as long as one lived.</summary>
    public static float[] GlowTable(float level)
    {
        var glow = Blocks.EmissiveSpan.ToArray();
        foreach (var t in new[] { BlockType.Bone, BlockType.CrystalBloom, BlockType.Lava, BlockType.Eye })
            glow[(byte)t] = Math.Clamp(level, 0f, 1f);
        return glow;
    }

    /// <summary>What a stunned limb does. An arm waves in a lazy side-to-side arc; a hand
    /// stays snapped along its own axis and only breathes gently, because a limb printed as
    /// a gripper always points the way it was printed, weapon or no weapon, living or not.
    /// A leg scissors forward and back: the lead flips a metronome toward and away from the
    /// player, whose pulse counts are exactly a leg's titanic stomp. Walking never calls this.</summary>
    public static Matrix4x4 Sway(MobPartKind kind, int order, float side, float time, float flap, float strength)
    {
        // Order spreads limbs of one kind out of step: order 2 starts 2.74 radians behind order 0.
        var phase = order * 1.37f;
        // The arm's wide wave runs only while flap is positive. Draw only calls Sway when flap >
        // 0, so from there an arm never falls through to the default.
        if (flap > 0f && kind == MobPartKind.Arm)
            return Matrix4x4.CreateRotationX(side * MathF.Sin(time * flap + phase * 0.2f) * 0.75f * strength);
        if (kind == MobPartKind.Leg)
            return Matrix4x4.CreateRotationZ(MathF.Sin(time * 0.9f + phase) * 0.22f * strength) *
                   Matrix4x4.CreateRotationX(MathF.Sin(time * 0.67f + phase * 1.9f) * 0.18f * strength);
        return Matrix4x4.CreateRotationX(side * MathF.Sin(time * 1.1f + phase) * 0.32f * strength) *
               Matrix4x4.CreateRotationY(MathF.Sin(time * 0.8f + phase * 0.6f) * 0.12f * strength);
    }

    /// <summary>Drawn rigid where the printer put it: the hull plus whatever the limbs stood
    /// on when they were cut, where the pose's rotations leave them. Placed by the centre of
    /// that footprint, which is not the spawn point whenever a column stands behind the
    /// model's middle.</summary>
    /// <param name="faceLevel">The glow level of each weak point, by its index.</param>
    public void Draw(in BossPose pose, float time, float flap, float sway,
                     Action<VoxelModel, Vector3, Matrix4x4> draw, Action<float[]> glow, Func<int, float> faceLevel,
                     float veins, IReadOnlyList<Matrix4x4>? heads = null, Vector3 drift = default)
    {
        // translate(-c) pivots the whole model about the centroid of its live cells; the turn
        // follows: the train swings the body about that pivot and faces it down the rails.
        var centre = Matrix4x4.CreateTranslation(-Frame.Pivot);
        var turn = pose.Turn;
        // System.Numerics multiplies row vectors, so the left matrix applies first: move to the
        // pivot, then turn.
        var whole = centre * turn;

        // A head is parked, not keyframed: the chair stops it at a different height every
        // cycle, so the grip posts have to follow the pose instead of being printed once.
        // What Heads holds is that position, a delta from the print, and it floats about a
        // centimetre while the train runs: a post vertex twice that far from the cell under
        // it is the eleven black polygons over white walls the screenshots ended on. So the
        // posts coast with the model instead of counting the centimetres again, and confess
        // the same residual the held spawns do, against the very records that were held.
        Matrix4x4 HeadOf(int face) =>
            heads is { } h && (uint)face < (uint)h.Count ? centre * h[face] * turn : whole;

        if (_body != null) draw(_body, (pose.Position), whole);
        foreach (var (face, model) in _heads)
            draw(model, (pose.Position), HeadOf(face));

        // What rode the body along, in the model's own space: the turn undoes the yaw first,
        // then the model matrix lifts it back out, so the chain folds where the body moved.
        var carried = Vector3.TransformNormal(drift, FromModel);
        foreach (var limb in _limbs)
        {
            if (flap > 0f)
            {
                // Rigid, about the joint. This is the whole of what stunning does to a joint,
                // and it stays what it always was: a wave is a rotation and a limb is one model.
                var wave = Matrix4x4.CreateTranslation(-limb.Joint) *
                           Sway(limb.Kind, limb.Order, limb.Side, time, flap, sway) *
                           Matrix4x4.CreateTranslation(limb.Joint);
                foreach (var link in limb.Links) draw(link, (pose.Position), wave * whole);
                // A stunned limb is drawn whole and never posed by its chain.
                continue;
            }

            // The bone is poured, so a bend is a pure translation taper: bend and wiggle ride
            // y * length², which only the span fades, plus a span cancel that puts anchor and
            // tip back on the standing line. Only the child relative transforms are stored;
            // the parent chain is multiplied on read as the node walk goes.
            var span = _pose.AsSpan(0, limb.Links.Length);
            limb.Chain.Pose(time, sway, span, carried);
            for (var i = 0; i < limb.Links.Length; i++)
                draw(limb.Links[i], (pose.Position), FromModel * span[i] * ToModel * whole);
        }

        // Each mask glows on its own level: hot at its eye's own cell, fading with the
        // socket's world depth through this frame (WorldBossFrame.GlowReach).
        foreach (var (face, model) in _faces)
        {
            // The glow table is set before each mask draw, because every face has its own level.
            glow(GlowTable(faceLevel(face)));
            draw(model, (pose.Position), HeadOf(face));
        }

        // A head of its own is the whole of what its masks used to do together: the hull sat
        // in the body's model and the race decided that every bit of it ran on the mask's own
        // level. Each level is its own eye's only. A prey-less head is the skull it never
        // asked for: a skull with every overlay pulled to nothing reads flat dark where it
        // thrusts into the body beside the body's own baked ambient, so it is lit on its own
        // sockets, as the body is.
        // A nothing-strand head draws its live cells with the body's overlay already in hand:
        // panel lights, one body surface glow, one cuboid lookup. The mask-glow overload
        // re-segments the model per voxel and shares no walk state with the loop above,
        // which is what left the skull only partly lit while the jaw printed beside it read
        // bright.
        foreach (var (face, model) in _offHead)
        {
            glow(GlowTable(faceLevel(face)));
            // Off-head cells take their face's glow but the whole-body transform, so they do not
            // follow a parked head.
            draw(model, (pose.Position), whole);
        }
        if (_veins != null)
        {
            glow(GlowTable(veins));
            draw(_veins, (pose.Position), whole);
        }
        // A null table is passed after the last glow draw so later draws get no glow table.
        glow(null!);
    }

    public void Dispose()
    {
        _body?.Dispose();
        foreach (var (_, m) in _heads) m.Dispose();
        // Every model these lists own is released here. The pose buffer holds no GL resources.
        foreach (var limb in _limbs) foreach (var m in limb.Links) m.Dispose();
        foreach (var m in _faces.Values) m.Dispose();
        foreach (var m in _offHead.Values) m.Dispose();
        _veins?.Dispose();
    }

    /// <summary>A limb, its joint in the spawn anchor's own frame, and how it bends: one
    /// rigid model per cut, each carrying the rotation that opens it out.</summary>
    /// <param name="Links"><see cref="TentacleChain.Link"/>, in model space.</param>
    /// <param name="Order">Which limb of its kind: the wave's phase, and which scissor blade.</param>
    /// <param name="Side">Whether it hangs before or behind the model's middle along Z.</param>
    readonly record struct Limb(VoxelModel[] Links, TentacleChain Chain, MobPartKind Kind,
                                System.Numerics.Vector3 Joint, int Order, float Side);
}
