using System;
using System.Linq;
using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;
using Silk.NET.Input;

namespace Belnozo.Core;

public sealed partial class BuildingForgeScreen : IForgeTab
{
    /// <summary>Whether <paramref name="p"/> lies inside the quad a-b-c-d, taken in either winding -
    /// every edge has to put it on the same side.</summary>
    static bool InQuad(Vector2 a, Vector2 b, Vector2 c, Vector2 d, Vector2 p)
    {
        // The quad counts as inside only if no edge puts p on the left while another puts it on
        // the right. Points lying exactly on an edge leave neither flag set and count as inside.
        bool left = false, right = false;
        ReadOnlySpan<Vector2> corners = [a, b, c, d];
        for (int i = 0; i < 4; i++)
        {
            var from = corners[i];
            // Masking with 3 wraps the last corner back to the first, so the edge from d to a is
            // tested too.
            var to = corners[(i + 1) & 3];
            float cross = (to.X - from.X) * (p.Y - from.Y) - (to.Y - from.Y) * (p.X - from.X);
            if (cross > 0f) left = true;
            else if (cross < 0f) right = true;
            if (left && right) return false;
        }
        return true;
    }

    /// <summary>Which door a name is drawn for. The front one is called that rather than by its
    /// number - a house is entered through it the way it always is, the rest being extra ways in
    /// from other stretches of wall.</summary>
    static string DoorName(FreeBuilding design, int index)
        => ReferenceEquals(design.Doors[index], design.FrontDoor) ? "FRONT DOOR" : $"DOOR {index + 1}";

    static (Vector3, Vector3) SignExtent(StructureSaleSign sign)
    {
        // Step gives the unit offset along the sign's facing, so the box follows whichever way the
        // sign is turned.
        var (dx, dz) = StructureSaleSign.Step(sign.Face);
        var box = HomeSignFeature.Blocks(sign.X, sign.Y, sign.Z, dx, dz, planted: sign.Y == 0).ToList();
        // Block coordinates mark each block's minimum corner, so one is added to every maximum to
        // take in the far side of the last block. A single block at (2,0,3) spans from (2,0,3) to
        // (3,1,4).
        return (new Vector3(box.Min(b => b.Item1), box.Min(b => b.Item2), box.Min(b => b.Item3)),
            new Vector3(box.Max(b => b.Item1) + 1, box.Max(b => b.Item2) + 1, box.Max(b => b.Item3) + 1));
    }

    /// <summary>The stake and the boards across the top, as one box each rather than a line of
    /// blocks apiece - the same shape the world renders them in.</summary>
    void SignBoxes(int x, int y, int z, string face, Vector4 fill)
    {
        var (dx, dz) = StructureSaleSign.Step(face);
        // Boxes flagged as not lit are drawn at four fifths of the fill's opacity, so with a fill
        // alpha of 0.5 they come out at 0.4.
        foreach (var (min, max, lit) in HomeSignFeature.Boxes(x, y, z, dx, dz, planted: y == 0))
            OverlayBox(min, max, lit ? fill : fill with { W = fill.W * 0.8f });
    }

    /// <summary>
    /// The headpost and its lamp the way they are drawn rather than as one block more tall than reads
    /// - two blocks over the foot, then the lantern hanging from a bracket arm over the panel.
    /// </summary>
    void GuardBoxes(int x, int y, int z, string face, Vector4 fill)
    {
        var (dx, dz) = StructureSaleSign.Step(face);
        // The post is inset 0.2 on each side, leaving it 0.6 wide and three blocks tall from its
        // foot.
        OverlayBox(new Vector3(x + 0.2f, y, z + 0.2f), new Vector3(x + 0.8f, y + 3, z + 0.8f), fill);
        // The lamp sits 0.55 out along the facing and hangs just under the post's top, 0.05 below
        // y + 3.
        float lampX = x + 0.5f + dx * 0.55f, lampZ = z + 0.5f + dz * 0.55f, lampY = y + 3 - 0.05f;
        var min = new Vector3(lampX - 0.12f, lampY - 0.12f, lampZ - 0.12f);
        var max = new Vector3(lampX + 0.12f, lampY + 0.12f, lampZ + 0.12f);
        // The lamp is drawn 0.3 more opaque than the post, capped at full opacity.
        OverlayBox(min, max, fill with { W = MathF.Min(1f, fill.W + 0.3f) });
    }

    void DrawGround()
    {
        var (r0, r1, r2) = (R0, R1, R2);
        // The ground square and its grid run from 0 to UndoDepth on both X and Z, so UndoDepth + 1
        // lines are drawn each way.
        float size = UndoDepth; // A square that covers every column the editor still lets a wall reach across.
        var o = Project(new(0, 0, 0), r0, r1, r2).Item1;
        var a = Project(new(size, 0, 0), r0, r1, r2).Item1;
        var b = Project(new(size, 0, size), r0, r1, r2).Item1;
        var c = Project(new(0, 0, size), r0, r1, r2).Item1;
        Poly(o, a, b, c, new(0.3f, 0.42f, 0.32f, 0.18f));
        var faint = new Vector4(0.55f, 0.78f, 0.58f, 0.1f);
        for (int i = 0; i <= UndoDepth; i++)
        {
            var p = Project(new(i, 0, 0), r0, r1, r2).Item1;
            var q = Project(new(i, 0, size), r0, r1, r2).Item1;
            Seg(p, q, 1f, faint);
            var s = Project(new(0, 0, i), r0, r1, r2).Item1;
            var t = Project(new(size, 0, i), r0, r1, r2).Item1;
            Seg(s, t, 1f, faint);
        }
        // Which way is front has to read off the floor or a wrongly facing door goes unnoticed.
        var front = Project(new(size + 1, 0, size * 0.5f), r0, r1, r2).Item1;
        if (InViewport(front))
            _w.LabelCentred(front.X, front.Y - 4f, 1, "FRONT +X", Widgets.Fade(Widgets.Dim, 0.8f));

        // Which square a left click would draw on, rather than which thin line of it - a wall wants
        // neither half stepping alone, so the square is the thing to show (and fill).
        if (_groundHover is { } g && _hover is null)
        {
            var q = Project(new(g.Item1, 0, g.Item2), r0, r1, r2).Item1;
            var w = Project(new(g.Item1 + 1, 0, g.Item2), r0, r1, r2).Item1;
            var e = Project(new(g.Item1 + 1, 0, g.Item2 + 1), r0, r1, r2).Item1;
            var t = Project(new(g.Item1, 0, g.Item2 + 1), r0, r1, r2).Item1;
            Poly(q, w, e, t, new Vector4(1f, 1f, 1f, 0.22f));
        }
    }

    /// <summary>A cuboid drawn as flat facets into the diorama's own list rather than posed one
    /// sprite per block. <paramref name="fill"/> is shaded per face, and faces that point away
    /// from the camera are left out.</summary>
    void OverlayBox(Vector3 min, Vector3 max, Vector4 fill)
    {
        var (r0, r1, r2) = (R0, R1, R2);
        var d = max - min;
        for (int i = 0; i < 6; i++)
        {
            // A face is kept only when its outward normal has a positive dot product with r2, so
            // edge-on faces, where the dot product is zero, are dropped as well.
            if (Vector3.Dot(r2, Normals[i]) <= 0f) continue;
            var (a, b, faceCorner, dd) = FaceCorners[i];
            Span<Vector2> q = stackalloc Vector2[4];
            float depth = 0;
            int k = 0;
            foreach (int idx in (ReadOnlySpan<int>)[a, b, faceCorner, dd])
            {
                // Bit 1 of idx picks the maximum along X, bit 2 along Y and bit 4 along Z, so
                // corner 5 (binary 101) is min plus d.X and d.Z.
                var corner = min + new Vector3(
                    (idx & 1) == 0 ? 0 : d.X,
                    (idx & 2) == 0 ? 0 : d.Y,
                    (idx & 4) == 0 ? 0 : d.Z);
                var (p, depthP) = Project(corner, r0, r1, r2);
                q[k++] = p;
                depth += depthP;
            }

            float make = FaceShade(i);
            _overlay.Add(new Facet
            {
                // Ahead of everything already there, so a block's own walls can't cover it over - a
                // door cut a storey back behind a wall still has to read as open, which is the
                // whole point of marking it.
                Depth = depth * 0.25f + 1000f,
                A = q[0],
                B = q[1],
                C = q[2],
                D = q[3],
                Fill = new Vector4(fill.X * make, fill.Y * make, fill.Z * make, fill.W),
            });
        }
    }

    /// <summary>Twelve edges between a cuboid's eight corners.</summary>
    void OutlineBox(Vector3 min, Vector3 max, Vector4 colour, float width = 1.5f)
    {
        var (r0, r1, r2) = (R0, R1, R2);
        Span<Vector2> p = stackalloc Vector2[8];
        for (int i = 0; i < 8; i++)
        {
            var c = new Vector3((i & 1) == 0 ? min.X : max.X,
                (i & 2) == 0 ? min.Y : max.Y,
                (i & 4) == 0 ? min.Z : max.Z);
            p[i] = Project(c, r0, r1, r2).Item1;
        }

        // Each pair differs in exactly one bit, so each pair is one edge running along a single
        // axis.
        foreach ((int a, int b) in ((ReadOnlySpan<(int, int)>)[
            (0, 1), (2, 3), (4, 5), (6, 7), (0, 2), (1, 3), (4, 6), (5, 7), (0, 4), (1, 5), (2, 6), (3, 7)]))
            Seg(p[a], p[b], width, colour);
    }

    Vector2 ScreenOf(Vector3 p) => Project(p, R0, R1, R2).Item1;

    static readonly Widgets.TipText ResetViewTip = new Widgets.TipText(
        "RESET VIEW", "TURN AND ZOOM THE VIEW BACK TO WHERE IT STARTED.", "", "", 1);

    static readonly Vector4 CarveFill = new(0.95f, 0.25f, 0.2f, 0.35f);

    /// <summary>Outward normals of a cuboid's faces: +X, -X, +Y, -Y, +Z, -Z.</summary>
    static readonly Vector3[] Normals =
    {
        new(1f, 0f, 0f), new(-1f, 0f, 0f), new(0f, 1f, 0f), new(0f, -1f, 0f), new(0f, 0f, 1f), new(0f, 0f, -1f),
    };

    /// <summary>The four corners of each face in <see cref="Normals"/>' order, as corner indices
    /// whose bits 1, 2 and 4 pick the maximum along X, Y and Z.</summary>
    static readonly (int, int, int, int)[] FaceCorners =
    {
        (1, 3, 7, 5), (0, 4, 6, 2), (2, 3, 7, 6), (0, 1, 5, 4), (4, 5, 7, 6), (0, 1, 3, 2),
    };

    /// <summary>Colours of the selection grid's cells.</summary>
    static readonly Vector4 GridOpen = new(0.55f, 0.78f, 0.58f, 0.3f);
    static readonly Vector4 GridFurniture = new(0.85f, 0.65f, 0.3f, 0.4f);
    static readonly Vector4 GridBlocked = new(0.55f, 0.25f, 0.22f, 0.3f);
    static readonly Vector4 GridChest = new(0.8f, 0.6f, 0.2f, 0.35f);
    /// <summary>A door that is cut but not yet marked - the same purple the diorama marks one with,
    /// pale when the pointer will mark it and brighter once it is, which is what tells those apart.</summary>
    static readonly Vector4 GridDoor = new(0.62f, 0.3f, 0.72f, 0.3f);
    static readonly Vector4 GridDoorPlaced = new(0.72f, 0.36f, 0.85f, 0.75f);

    /// <summary>What the diorama draws a marked door and the upper floor in.</summary>
    static readonly Vector4 DoorMark = new(0.98f, 0.7f, 0.25f, 0.95f);
    static readonly Vector4 FloorMarkColour = new(0.45f, 0.7f, 1f, 0.95f);

    /// <summary>A spawn point and a sale sign, each in its own colour.</summary>
    static readonly Vector4 NpcMark = new(0.45f, 0.95f, 0.55f, 0.95f);
    static readonly Vector4 SignMark = new(0.84f, 0.64f, 0.25f, 0.95f);

    /// <summary>What a marked guard point is drawn in.</summary>
    static readonly Vector4 GuardMark = new(0.55f, 0.72f, 0.95f, 0.95f);

    void DrawMarks()
    {
        var design = _design;
        for (int d = 0; d < design.Doors.Count && !Furnishing; d++)
        {
            var door = design.Doors[d];
            // Doors that start above the cut course are hidden, along with everything else above
            // it.
            if (door.Y0 > _cutY) continue;
            var min = new Vector3(door.X0, door.Y0, door.Z0);
            var max = new Vector3(door.X1 + 1, door.Y1 + 1, door.Z1 + 1);
            bool front = ReferenceEquals(door, design.FrontDoor);
            bool hover = ReferenceEquals(door, _doorHover);
            // The hovered door outline is drawn widest, then the front door, then the other doors.
            OutlineBox(min, max, hover ? Widgets.White : DoorMark, hover ? 3f : (front ? 2.5f : 1.5f));
            var mid = (min + max) * 0.5f;
            // The label is lifted 0.4 above the door's top so it clears the outline.
            mid.Y = max.Y + 0.4f;
            var at = ScreenOf(mid);
            string name = DoorName(design, d);
            if (InViewport(at)) _w.LabelCentred(at.X, at.Y - 8f, 1, hover ? $"{name} - RIGHT CLICK TO UNMARK" : name, hover ? Widgets.White : DoorMark);
        }

        var upper = design.UpperMark;
        // The upper floor stays visible up to one course above the cut. This differs from the
        // doors, which need their base at or below the cut.
        if (upper is not null && upper.Y <= _cutY + 1)
        {
            var min = new Vector3(upper.X0, upper.Y, upper.Z0);
            var max = new Vector3(upper.X1 + 1, upper.Y + 1, upper.Z1 + 1);
            OutlineBox(min, max, FloorMarkColour, 2f);
            var at = ScreenOf(new Vector3(max.X + 0.5f, upper.Y + 1, (min.Z + max.Z) * 0.5f));
            if (InViewport(at)) _w.Label(at.X + 4f, at.Y - 6f, 1, $"SECOND FLOOR - COURSE {upper.Y}", FloorMarkColour);
        }

        if (design.NpcSpawn is { } npc)
        {
            // One block rather than a square floor band - this is picked where the player
            // clicks, so all four corners are the one block and there is nothing to fill.
            var min = new Vector3(npc.Item1 + 0.2f, 1, npc.Item2 + 0.2f);
            var max = new Vector3(npc.Item1 + 0.8f, 4, npc.Item2 + 0.8f);
            OutlineBox(min, max, NpcMark, 1.5f);
            var at = ScreenOf(new Vector3(npc.Item1 + 0.5f, 4.5f, npc.Item2 + 0.5f));
            if (InViewport(at)) _w.LabelCentred(at.X, at.Y - 8f, 1, "VILLAGER", NpcMark);
        }

        foreach (var point in design.GuardPosts)
        {
            // Hidden while furnishing and above the cut, like the doors.
            if (Furnishing || point.Y > _cutY) continue;
            var min = new Vector3(point.X + 0.2f, point.Y, point.Z + 0.2f);
            var max = new Vector3(point.X + 0.8f, point.Y + 3, point.Z + 0.8f);
            OutlineBox(min, max, GuardMark, 1.5f);
            var at = ScreenOf(new Vector3(point.X + 0.5f, point.Y + 3 + 0.5f, point.Z + 0.5f));
            if (InViewport(at)) _w.LabelCentred(at.X, at.Y - 8f, 1, "GUARD", GuardMark);
        }

        if (design.SaleSign is { } sign && !Furnishing && sign.Y <= _cutY)
        {
            var (min, max) = SignExtent(sign);
            OutlineBox(min, max, SignMark, 1.5f);
            var at = ScreenOf(new Vector3(sign.X + 0.5f, max.Y + 0.4f, sign.Z + 0.5f));
            // A design with a price of zero or below is labelled so that the missing price stands
            // out.
            if (InViewport(at)) _w.LabelCentred(at.X, at.Y - 8f, 1, design.Price > 0 ? "FOR SALE" : "FOR SALE - NO PRICE", SignMark);
        }
    }

    /// <summary>Where the segment p-q crosses the vertical line at <paramref name="x"/>.</summary>
    static Vector2 CrossX(Vector2 p, Vector2 q, float x)
        => new(x, p.Y + (q.Y - p.Y) * (x - p.X) / (q.X - p.X));

    /// <summary>Where the segment p-q crosses the horizontal line at <paramref name="y"/>.</summary>
    static Vector2 CrossY(Vector2 p, Vector2 q, float y)
        => new(p.X + (q.X - p.X) * (y - p.Y) / (q.Y - p.Y), y);

    sealed class Stroke
    {
        public Tool Tool;
        public bool Quarter;
        public (int X, int Y, int Z) Start;
        public (int X, int Y, int Z) End;
        public int Axis;
        public float Plane;
        public bool Erase;
        public int Facing;
    }

    struct Exposed
    {
        public Vector3 Origin;
        public float Size;
        public byte Face;
        public Vector4 Colour;
        public Hit Kind;
        public int X;
        public int Y;
        public int Z;
        public int Payload;
        public float Bias;
    }

    struct Facet
    {
        public float Depth;
        public Vector2 A;
        public Vector2 B;
        public Vector2 C;
        public Vector2 D;
        public Vector4 Fill;
        public Hit Kind;
        public int X;
        public int Y;
        public int Z;
        public byte Face;
        public int Payload;
    }

    enum Hit : byte
    {
        None,
        Block,
        Quarter,
        Ground,
        Floor,
        Piece,
        DungeonDoor,
    }

    enum Mode
    {
        Build,
        FurnishGround,
        FurnishUpper,
    }

    enum Tool
    {
        Block,
        Detail,
        Carve,
        Paint,
        Piece,
        Door,
        Floor,
        Npc,
        Sign,
        Guard,
    }
}
