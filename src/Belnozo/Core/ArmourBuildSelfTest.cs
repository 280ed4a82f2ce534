using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// Checks the armour forge's build view: the outer faces of the body and of blocks can be
/// built on, a block is put on the clicked face in the material in hand through the world's
/// own placement rules, four blocks go out on each of the four wrappings and not a fifth, the
/// screen says so, and nothing disturbs the model while it is only drawn.
/// </summary>
public static class ArmourBuildSelfTest
{
    const int W = 1920, H = 1080;
    static readonly (float X, float Y, float W, float H) Hole = (200, 120, 1100, 800);

    static readonly UiRenderer SharedUi = new();

    static readonly ArmourPieceKind[] Kinds =
        { ArmourPieceKind.Helmet, ArmourPieceKind.Chest, ArmourPieceKind.Legs, ArmourPieceKind.Boots };

    static readonly (int dx, int dy, int dz)[] Directions =
        { (1, 0, 0), (-1, 0, 0), (0, 1, 0), (0, -1, 0), (0, 0, 1), (0, 0, -1) };

    const float HomeTilt = 0.3f;

    /// <summary>
    /// A paint room: the real widgets and renderer one draw fills, the way the forge draws every
    /// frame. The turn the player left it at is kept, and the material in hand.
    /// </summary>
    sealed class Rig
    {
        public readonly Widgets Widgets;
        public readonly ArmourShellView View;
        public readonly UiRenderer Ui = SharedUi;
        public bool Interactive = true;
        public ArmourForgeDesign Design;
        public ForgeMaterial Placing = ForgeMaterial.Iron;
        public int Placed, Removed;

        public Rig(ArmourForgeDesign design)
        {
            Widgets = new Widgets(Ui);
            View = new ArmourShellView(Widgets);
            Design = design;
        }

        public Rig(ArmourPieceKind kind) : this(new ArmourForgeDesign(kind)) { }

        public void Frame(Vector2? pointer = null)
        {
            Ui.Begin(W, H);
            // (-1, -1) keeps the pointer off-screen, so a frame with no pointer given has nothing
            // hovered.
            Widgets.BeginFrame(pointer ?? new Vector2(-1, -1));
            // The callbacks count what the view reports it did. The checks compare these counts
            // against the design's own block count.
            View.Draw(Design, Placing, Hole, () => Placed++, () => Removed++, Interactive);
        }

        public void Turn(float yaw, float pitch) => View.TurnForChecks(yaw, pitch);

        public List<(ArmourShellView.FacetKind Kind, ArmourSide Side, int X, int Y, int Z, int Dx, int Dy, int Dz, bool Builds, Vector4 Colour, Vector2 Centre)> Faces() =>
            FacesOf(View);

        /// <summary>True when the face's outward cell is the one the turned view draws on top.</summary>
        public bool IsTop((ArmourShellView.FacetKind Kind, ArmourSide Side, int X, int Y, int Z, int Dx, int Dy, int Dz, bool Builds, Vector4 Colour, Vector2 Centre) face)
        {
            return View.TopFacetForChecks(face.Centre) is { } top
                && top.Kind == face.Kind && top.Side == face.Side
                && top.X == face.X && top.Y == face.Y && top.Z == face.Z
                && top.Dx == face.Dx && top.Dy == face.Dy && top.Dz == face.Dz;
        }

        public void Click(Vector2 at) => Widgets.Click(at, false);
        public void ClickRight(Vector2 at) => Widgets.ClickRight(at);
    }

    /// <summary>
    /// Each face's corners averaged: its on-screen centre.
    /// </summary>
    static List<(ArmourShellView.FacetKind Kind, ArmourSide Side, int X, int Y, int Z, int Dx, int Dy, int Dz, bool Builds, Vector4 Colour, Vector2 Centre)>
        FacesOf(ArmourShellView view)
    {
        var facets = view.FacetsForChecks;
        var quads = view.QuadsForChecks;
        var result = new List<(ArmourShellView.FacetKind Kind, ArmourSide Side, int X, int Y, int Z, int Dx, int Dy, int Dz, bool Builds, Vector4 Colour, Vector2 Centre)>(facets.Count);
        for (int i = 0; i < facets.Count; i++)
        {
            var f = facets[i];
            var corners = quads[i];
            result.Add((f.Kind, f.Side, f.X, f.Y, f.Z, f.Dx, f.Dy, f.Dz, f.Builds, f.Colour,
                (corners[0] + corners[1] + corners[2] + corners[3]) * 0.25f));
        }
        return result;
    }

    static bool FacesViewer((int dx, int dy, int dz) normal, float yaw, float pitch)
    {
        float cy = MathF.Cos(yaw), sy = MathF.Sin(yaw);
        // This is the normal's depth part after the yaw turn: -dx·sin(yaw) + dz·cos(yaw). At yaw 0
        // only dz counts; at yaw π/2 only -dx counts.
        float y1 = -normal.dx * sy + normal.dz * cy;
        return normal.dy * MathF.Sin(pitch) + y1 * MathF.Cos(pitch) > 0;
    }

    // ---------- checks ----------

    /// <summary>What the view offers of the body, at any turn and on every piece: each face
    /// toward the viewer once, none of the far ones, open wherever the piece's shape says so.</summary>
    static bool AB1Base()
    {
        (float Yaw, float Pitch)[] views = { (0.7f, HomeTilt), (-0.7f, HomeTilt), (2.4f, -0.4f), (0, 0), (3.1f, 0.9f) };
        int checks = 0;
        foreach (var kind in Kinds)
        foreach (var (yaw, pitch) in views)
        {
            var rig = new Rig(kind);
            rig.Turn(yaw, pitch);
            rig.Frame();
            var drawn = rig.Faces();
            var design = rig.Design;

            if (drawn.Count(f => f.Kind == ArmourShellView.FacetKind.Block) != 0)
                return Say($"{kind}: a block is drawn on an empty piece");
            if (design.BlockCount() != 0)
                return Say($"{kind}: drawing the empty piece put a block in it");

            var shell = drawn.Where(f => f.Kind == ArmourShellView.FacetKind.Body).ToList();

            // The body's faces toward the viewer: every outer face of every cell of each part.
            Vector4 body = new(Blocks.Palette[(int)design.BodyBlock], 1);
            var own = new HashSet<(ArmourSide, int, int, int, int, int, int)>();
            foreach (var side in design.Sides)
            {
                var (x0, x1, y0, y1, z0, z1) = design.BodyOf(side);
                for (int x = x0; x <= x1; x++)
                for (int y = y0; y <= y1; y++)
                for (int z = z0; z <= z1; z++)
                foreach (var (dx, dy, dz) in Directions)
                {
                    // A neighbour inside the same part's box means the face is buried. Only faces
                    // that leave the box are outer faces.
                    if (x + dx >= x0 && x + dx <= x1 && y + dy >= y0 && y + dy <= y1 && z + dz >= z0 && z + dz <= z1)
                        continue; // inside the piece
                    if (FacesViewer((dx, dy, dz), yaw, pitch))
                        own.Add((side, x, y, z, dx, dy, dz));
                }
            }
            var shownCells = shell.Select(f => (f.Side, f.X, f.Y, f.Z, f.Dx, f.Dy, f.Dz)).ToList();
            // Comparing against Distinct catches a face drawn twice, which SetEquals on its own
            // would miss.
            if (shownCells.Count != shownCells.Distinct().Count())
                return Say($"{kind} at {yaw:F1}/{pitch:F1}: a face of the body is drawn twice");
            if (!own.SetEquals(shownCells))
                return Say($"{kind} at {yaw:F1}/{pitch:F1}: the body's faces toward the viewer are {own.Count} and {shownCells.Count} are drawn " +
                          $"({own.Except(shownCells).Count()} missing, {shownCells.Except(own).Count()} that should not be)");

            // Only a face where the piece is open may be built on.
            foreach (var face in shell)
            {
                // A body face may be offered only where the design itself would accept a block in
                // the cell beyond it. The view and CanPlace have to agree face for face.
                bool room = design.CanPlace(face.Side, face.X + face.Dx, face.Y + face.Dy, face.Z + face.Dz);
                if (face.Builds != room)
                    return Say($"{kind}: the face at ({face.X}, {face.Y}, {face.Z}) looking ({face.Dx}, {face.Dy}, {face.Dz}) is " +
                              $"{(face.Builds ? "offered" : "refused")} but the design says {(room ? "yes" : "no")}");
            }
            if (!shell.Any(f => f.Builds))
                return Say($"{kind} at {yaw:F1}/{pitch:F1}: no face of the body can be built on");

            // The piece's own colour, shaded by its flat's brightness instead of lit from an angle.
            var brightness = new[] { 1f, 0.45f, 0.64f, 0.82f };
            float brightest = MathF.Max(body.X, MathF.Max(body.Y, body.Z));
            foreach (var face in shell)
            {
                // The scale is how much the face's brightest channel was darkened from the body
                // colour's brightest channel. For example, a body of (0.5, 0.4, 0.2) drawn with
                // 0.41 as its brightest channel gives 0.41 / 0.5 = 0.82. A black body would divide
                // by zero, so it falls back to 1.
                float scale = brightest > 0 ? MathF.Max(face.Colour.X, MathF.Max(face.Colour.Y, face.Colour.Z)) / brightest : 1;
                // The scale must be one of the four flat shades, and every channel must be the
                // body colour times that same scale. A hue shift or a lit gradient fails even when
                // the brightness happens to match.
                bool shaded = brightness.Any(b => MathF.Abs(b - scale) < 0.01f)
                              && MathF.Abs(face.Colour.X - body.X * scale) <= 0.01f
                              && MathF.Abs(face.Colour.Y - body.Y * scale) <= 0.01f
                              && MathF.Abs(face.Colour.Z - body.Z * scale) <= 0.01f;
                if (!shaded)
                    return Say($"{kind}: a face of the body is not the {design.BodyBlock}'s colour shaded ({face.Colour})");
            }

            // Its true proportions: the body is drawn as wide, tall and deep as the piece says.
            var quads = rig.View.QuadsForChecks;
            var facets = rig.View.FacetsForChecks;
            float x0d = float.MaxValue, y0d = float.MaxValue, x1d = float.MinValue, y1d = float.MinValue;
            for (int i = 0; i < facets.Count; i++)
                if (facets[i].Kind == ArmourShellView.FacetKind.Body)
                    foreach (var corner in quads[i])
                    {
                        x0d = MathF.Min(x0d, corner.X); x1d = MathF.Max(x1d, corner.X);
                        y0d = MathF.Min(y0d, corner.Y); y1d = MathF.Max(y1d, corner.Y);
                    }
            // The body's corners, half a cell out from the centres of its outermost cells.
            float x0n = float.MaxValue, y0n = float.MaxValue, x1n = float.MinValue, y1n = float.MinValue;
            foreach (var side in design.Sides)
            {
                var (bx0, bx1, by0, by1, bz0, bz1) = design.BodyOf(side);
                // Bit 0 of the corner index picks x, bit 1 picks y and bit 2 picks z, so 0..7
                // visits all eight corners of the part's box. The ±0.5 moves from the outermost
                // cell centres to the cell edges.
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector2 p = rig.View.ScreenOfForChecks(side, new(
                        (corner & 1) == 0 ? bx0 - 0.5f : bx1 + 0.5f,
                        (corner & 2) == 0 ? by0 - 0.5f : by1 + 0.5f,
                        (corner & 4) == 0 ? bz0 - 0.5f : bz1 + 0.5f));
                    x0n = MathF.Min(x0n, p.X); x1n = MathF.Max(x1n, p.X);
                    y0n = MathF.Min(y0n, p.Y); y1n = MathF.Max(y1n, p.Y);
                }
            }
            // 0.05 px allows for float rounding in the projection. Anything larger means the drawn
            // body is stretched or shifted against its true box.
            if (MathF.Abs(x0d - x0n) > 0.05f || MathF.Abs(x1d - x1n) > 0.05f ||
                MathF.Abs(y0d - y0n) > 0.05f || MathF.Abs(y1d - y1n) > 0.05f)
                return Say($"{kind} at {yaw:F1}/{pitch:F1}: the body is drawn {x0d:F1}..{x1d:F1} x {y0d:F1}..{y1d:F1} and its true size is {x0n:F1}..{x1n:F1} x {y0n:F1}..{y1n:F1}");

            checks += shell.Count;
        }
        Console.WriteLine($"    {checks} faces of the body over {Kinds.Length} pieces at {views.Length} turns, each toward the viewer once, in the body's colour, at its true size");
        return true;
    }

    /// <summary>A click on a face builds on that face, in the material in hand.</summary>
    static bool AB2ClickAFace()
    {
        int hits = 0, onBlocks = 0;
        (float Yaw, float Pitch)[] views = { (0.7f, HomeTilt), (-0.9f, 0.5f), (2.2f, HomeTilt), (0.2f, 1) };
        foreach (var kind in Kinds)
        foreach (var (yaw, pitch) in views)
        {
            // On the body.
            {
                var rig = new Rig(kind);
                rig.Turn(yaw, pitch);
                rig.Frame();
                var aim = rig.Faces().Where(f => f.Kind == ArmourShellView.FacetKind.Body && f.Builds && rig.IsTop(f)).ToList();
                if (aim.Count == 0)
                    return Say($"{kind} at {yaw:F1}/{pitch:F1}: there is no face to click");
                // Every (Count/7)-th top face is sampled, so about seven to eight per turn are
                // clicked. With 30 faces the step is 4 and 8 are clicked. Math.Max keeps the step
                // at least 1 when fewer than seven faces are offered, so a small piece still gets
                // every face clicked.
                foreach (var face in aim.Where((_, i) => i % Math.Max(1, aim.Count / 7) == 0))
                {
                    rig = new Rig(kind) { Placing = ForgeMaterial.Copper };
                    rig.Turn(yaw, pitch);
                    rig.Frame();
                    rig.Click(face.Centre);
                    var beyond = (face.X + face.Dx, face.Y + face.Dy, face.Z + face.Dz);
                    if (rig.Design.BlockCount() != 1 || rig.Design.At(face.Side, beyond.Item1, beyond.Item2, beyond.Item3) != ForgeMaterial.Copper || rig.Placed != 1)
                        return Say($"{kind} at {yaw:F1}/{pitch:F1}: a click on the body's face at ({face.X}, {face.Y}, {face.Z}) looking ({face.Dx}, {face.Dy}, {face.Dz}) built {rig.Design.BlockCount()} block(s), not one copper at {beyond}");
                    hits++;

                    // And on a block that is on that face.
                    {
                        rig.Frame();
                        foreach (var block in rig.Faces().Where(f => f.Kind == ArmourShellView.FacetKind.Block && f.Builds && rig.IsTop(f)).ToList())
                        {
                            var sideways = new Rig(kind) { Placing = ForgeMaterial.Steel };
                            // Each block face is tried on a fresh rig carrying only the one copper
                            // block, so an earlier sideways build cannot change what is on top.
                            sideways.Design.TryPlace(face.Side, beyond.Item1, beyond.Item2, beyond.Item3, ForgeMaterial.Copper);
                            sideways.Turn(yaw, pitch);
                            sideways.Frame();
                            sideways.Click(block.Centre);
                            var beyond2 = (block.X + block.Dx, block.Y + block.Dy, block.Z + block.Dz);
                            if (sideways.Design.BlockCount() != 2 || sideways.Design.At(block.Side, beyond2.Item1, beyond2.Item2, beyond2.Item3) != ForgeMaterial.Steel)
                                return Say($"{kind}: a click on the face of the block at ({block.X}, {block.Y}, {block.Z}) looking ({block.Dx}, {block.Dy}, {block.Dz}) built {sideways.Design.BlockCount() - 1} block(s) on it, not one steel at {beyond2}");
                            onBlocks++;
                        }
                    }
                }
            }
        }
        if (hits < 20 || onBlocks < 20)
            return Say($"only {hits} body faces and {onBlocks} block faces were clicked");
        Console.WriteLine($"    {hits} clicks on the body's faces and {onBlocks} on built blocks', each building on the face it hit");
        return true;
    }

    /// <summary>The middle of a body part's front: its side, the middle x and y, and the frontmost z.</summary>
    static (ArmourSide Side, int X, int Y, int Z) FrontColumn(ArmourForgeDesign design)
    {
        var side = design.Sides[0];
        var (x0, x1, y0, y1, _, z1) = design.BodyOf(side);
        return (side, (x0 + x1) / 2, (y0 + y1) / 2, z1);
    }

    /// <summary>Four blocks go out on each of the four wrappings of each body part and not a fifth.</summary>
    static bool AB3FourOut()
    {
        foreach (var kind in Kinds)
        {
            var rig = new Rig(kind);
            rig.Turn(0, 0);
            var (side, x, y, z) = FrontColumn(rig.Design);

            rig.Frame();
            Vector2 toFront = rig.View.ScreenOfForChecks(side, new(x, y, z + 0.5f));
            for (int layer = 0; layer < 4; layer++)
            {
                rig.Frame();
                rig.Click(toFront);
                int n = z + 1 + layer;
                if (rig.Design.BlockCount() != layer + 1 || rig.Design.At(side, x, y, n) is null)
                    return Say($"{kind}: click {layer + 1} on the same face left {rig.Design.BlockCount()} block(s) and none at ({x}, {y}, {n})");
                if (rig.Design.LayerOf(side, x, y, n) != layer)
                    return Say($"{kind}: the block {layer + 1} out lies on layer {rig.Design.LayerOf(side, x, y, n)}, not {layer}");
            }

            // The face of the outermost block builds nothing now.
            rig.Frame();
            // The positional pattern needs the top facet to be a Block with Builds false. The
            // outermost block is still drawn and hit, but it offers nothing.
            if (rig.View.TopFacetForChecks(toFront) is not (ArmourShellView.FacetKind.Block, _, _, _, _, _, _, _, false))
                return Say($"{kind}: the outermost block's face is not drawn as a face that builds nothing");
            int placed = rig.Placed;
            rig.Click(toFront);
            // The Placed count stays unchanged too, so the refused click is not reported as a
            // build.
            if (rig.Design.BlockCount() != 4 || rig.Placed != placed)
                return Say($"{kind}: a fifth click built a block ({rig.Design.BlockCount()} now)");

            // A right click takes the outermost block off again.
            rig.Frame();
            rig.ClickRight(toFront);
            if (rig.Design.BlockCount() != 3 || rig.Design.At(side, x, y, z + 4) is not null || rig.Removed != 1)
                return Say($"{kind}: a right click on the outermost block left {rig.Design.BlockCount()} block(s) and said it removed {rig.Removed}");

            // A right click that is not on a block does nothing.
            {
                var clean = new Rig(kind);
                clean.Turn(0, 0);
                clean.Frame();
                clean.ClickRight(clean.View.ScreenOfForChecks(side, new(x, y, z + 0.5f)));
                if (clean.Removed != 0 || clean.Design.BlockCount() != 0)
                    return Say($"{kind}: a right click on the body did something");
            }
        }
        Console.WriteLine("    four pieces, four blocks out each, the fifth refused, the outermost taken off by a right click");
        return true;
    }

    /// <summary>The places a block cannot go are the piece's own openings - and every face of a
    /// body part put four blocks on it, not three where the piece was pushed in, not five.</summary>
    static bool AB4EveryDirection()
    {
        int outward = 0, refused = 0, reachable = 0;
        float[] pitches = { HomeTilt, -0.4f, 0.9f, -0.9f, 1.35f, -1.35f, 0, 0.6f };
        foreach (var kind in Kinds)
        {
            var piece = Fresh(kind);

            // On the bench the two legs' outermost layers stand a few cells apart.
            if (piece.IsTwoSided)
            {
                var (_, leftX1, _, _, _, _) = piece.LayerBox(ArmourSide.Left, 3);
                var (rightX0, _, _, _, _, _) = piece.LayerBox(ArmourSide.Right, 3);
                // The gap counts the empty cells between the legs' outermost layers, with each
                // side's bench spread added. For example, a left edge at 3 and a right edge at 8
                // with no spread gives 8 − 3 − 1 = 4 cells apart.
                float gap = rightX0 + ArmourShellView.SpreadOf(piece, ArmourSide.Right)
                            - (leftX1 + ArmourShellView.SpreadOf(piece, ArmourSide.Left)) - 1;
                if (gap < 3 || gap > 8)
                    return Say($"{kind}: the two legs' outermost layers are drawn {gap:F1} cells apart on the bench, not between 3 and 8");
            }

            foreach (var side in piece.Sides)
            foreach (var (dx, dy, dz) in Directions)
            {
                var (x0, x1, y0, y1, z0, z1) = piece.BodyOf(side);
                // For each direction the chosen cell sits on the outer side of the part along that
                // axis, and in the middle along the other two. That is the centre cell of that
                // face.
                int x = dx > 0 ? x1 : dx < 0 ? x0 : (x0 + x1) / 2;
                int y = dy > 0 ? y1 : dy < 0 ? y0 : (y0 + y1) / 2;
                int z = dz > 0 ? z1 : dz < 0 ? z0 : (z0 + z1) / 2;
                var design = Fresh(kind);

                // Where the piece opens: a helmet below, for the neck, boots above, the others at both ends.
                var (top, bottom) = kind switch
                {
                    ArmourPieceKind.Helmet => (false, true),
                    ArmourPieceKind.Boots => (true, false),
                    _ => (true, true),
                };
                // && binds tighter than ||, so this reads (dy down and open at the bottom) or (dy
                // up and open at the top). Sideways faces are never openings.
                bool opening = dy == -1 && bottom || dy == 1 && top;

                bool builds = design.CanPlace(side, x + dx, y + dy, z + dz);
                // The face must build exactly where it is not an opening. Equal values mean either
                // an opening was offered or a closed face was refused.
                if (opening == builds)
                    return Say($"{kind} {side}: the middle of the ({dx}, {dy}, {dz}) face is {(builds ? "open to building" : "kept clear")} but the piece {(opening ? "opens there" : "is closed there")}");
                if (!builds)
                {
                    refused++;
                    continue;
                }

                // Put that face four blocks deep: each landing on the layer on top of the last.
                for (int layer = 1; layer <= 4; layer++)
                {
                    // Block n sits n cells out along the face normal and must land on layer n − 1.
                    // Layer 0 touches the body.
                    if (!design.TryPlace(side, x + dx * layer, y + dy * layer, z + dz * layer, ForgeMaterial.Iron))
                        return Say($"{kind} {side}: block {layer} out from the middle of the ({dx}, {dy}, {dz}) face was refused");
                    if (design.LayerOf(side, x + dx * layer, y + dy * layer, z + dz * layer) != layer - 1)
                        return Say($"{kind} {side}: block {layer} out from the ({dx}, {dy}, {dz}) face lies on layer {design.LayerOf(side, x + dx * layer, y + dy * layer, z + dz * layer)}, not {layer - 1}");
                }
                // A fifth cell out has to be refused, because four layers is the limit.
                if (design.CanPlace(side, x + dx * 5, y + dy * 5, z + dz * 5))
                    return Say($"{kind} {side}: a fifth block out from the ({dx}, {dy}, {dz}) face is allowed");
                outward++;

                // And it must be reachable on the lit-up paint board: some turn of the piece puts
                // that face on top, with the pointer over its quad.
                bool can = false;
                // On the bench the two legs stand side by side: a click on one must reach that leg
                // flat on, not through the gap from the other one's face.
                bool flatOn = design.IsTwoSided
                    && dx == (side == ArmourSide.Left ? 1 : -1) && dy == 0 && dz == 0;
                // The yaw goes from 0 to 2π in steps of 0.4, which gives 16 yaws, each crossed
                // with the pitches. The search stops at the first turn where the click lands.
                for (float yaw = 0; yaw < MathF.PI * 2 && !can; yaw += 0.4f)
                foreach (float pitch in flatOn ? new[] { HomeTilt } : pitches)
                {
                    // Turns that show the face's back are skipped before any rig is built for
                    // them.
                    if (!FacesViewer((dx, dy, dz), yaw, pitch))
                        continue;
                    var rig = new Rig(kind);
                    rig.Turn(yaw, pitch);
                    rig.Frame();
                    var face = rig.Faces().FirstOrDefault(
                        f => f.Kind == ArmourShellView.FacetKind.Body && f.Side == side &&
                             f.X == x && f.Y == y && f.Z == z &&
                             f.Dx == dx && f.Dy == dy && f.Dz == dz);
                    // FirstOrDefault yields a default tuple when the face is not drawn. Its Kind
                    // is then not reliably Body, so this test also covers a missing face.
                    if (face.Kind != ArmourShellView.FacetKind.Body || !face.Builds || !rig.IsTop(face))
                        continue;
                    rig.Click(face.Centre);
                    if (rig.Design.At(side, x + dx, y + dy, z + dz) is not null)
                    {
                        can = true;
                        break;
                    }
                }
                if (!can)
                    return Say($"{kind} {side}: no turn of the piece lets the middle of its ({dx}, {dy}, {dz}) face be clicked");
                reachable++;
            }
        }
        // The floors and ceilings only say that enough faces were exercised and that openings did
        // not take over. They do not pin the exact numbers.
        if (outward < 16 || refused > 12)
            return Say($"{outward} faces took four blocks and {refused} were open - the openings are too many or too few");
        Console.WriteLine($"    {outward} faces of the pieces' body parts took four blocks and no fifth, {refused} left open for a neck or a limb, and all {reachable} could be clicked at some turn");
        return true;
    }

    /// <summary>A block no run joins to the body does not come off with one joined.</summary>
    static bool AB5Support()
    {
        foreach (var kind in Kinds)
        {
            var design = Fresh(kind);
            // Two blocks side by side on the front of a part, and one more out from the first.
            var (side, x, y, z) = FrontColumn(design);
            if (!design.TryPlace(side, x, y, z + 1, ForgeMaterial.Iron) ||
                !design.TryPlace(side, x, y, z + 2, ForgeMaterial.Iron) ||
                !design.TryPlace(side, x + 1, y, z + 1, ForgeMaterial.Iron))
                return Say($"{kind}: the three blocks to work on would not go down");

            // Out in open air, with nothing under it, a block may not go.
            if (Fresh(kind).CanPlace(side, x, y, z + 2))
                return Say($"{kind}: a block two out from the body with nothing under it is allowed");
            {
                var rig = new Rig(design);
                rig.Turn(0, 1);
                rig.Frame();
                var flat = rig.View.ScreenOfForChecks(side, new(x, y + 0.5f, z + 1));
                // Dy = 1 picks the block's top face. The turn to pitch 1 is needed so that top is
                // seen rather than the front.
                if (rig.View.TopFacetForChecks(flat) is not (ArmourShellView.FacetKind.Block, _, var px, var py, var pz, _, 1, _, _)
                    || px != x || py != y || pz != z + 1)
                    return Say($"{kind}: the bare top of the block on the body is not what is on top where it is drawn ({rig.View.TopFacetForChecks(flat)})");

                rig.ClickRight(flat);
                if (rig.Design.At(side, x, y, z + 1) is not null)
                    return Say($"{kind}: the right click did not take the block off");
                if (rig.Design.At(side, x, y, z + 2) is not null)
                    return Say($"{kind}: the block that rested on it only was left standing in the air");
                if (rig.Design.At(side, x + 1, y, z + 1) != ForgeMaterial.Iron)
                    return Say($"{kind}: the neighbour on the body went with it");
                if (rig.Design.BlockCount() != 1)
                    return Say($"{kind}: {rig.Design.BlockCount()} blocks are left, not the one");

                // And the body itself, with nothing on it, takes nothing off.
                rig.Frame();
                rig.ClickRight(rig.View.ScreenOfForChecks(side, new(x, y + 0.5f, z)));
                if (rig.Design.BlockCount() != 1)
                    return Say($"{kind}: a right click beside the block took something off");
            }
        }
        Console.WriteLine("    a block and what rested on it alone came off together, its neighbour on the body stayed, on every piece");
        return true;
    }

    /// <summary>The cells joined to the body by a run of blocks, through a chain of blocks.</summary>
    static HashSet<(ArmourSide, int, int, int)> Joined(ArmourForgeDesign design, (ArmourSide, int, int, int)? without = null)
    {
        // The "without" argument drops one cell first, so the result is what should remain after
        // that cell is removed.
        var blocks = design.SidedCells().Select(c => (c.Item1, c.Item2, c.Item3, c.Item4)).Where(c => without is null || c != without).ToHashSet();
        var joined = new HashSet<(ArmourSide, int, int, int)>();
        var pending = new Queue<(ArmourSide, int, int, int)>();
        // The search starts from every block on layer 0, because those touch the body. It then
        // spreads through the six neighbours; joined.Add returning false stops cells from being
        // revisited.
        foreach (var b in blocks.Where(c => design.LayerOf(c.Item1, c.Item2, c.Item3, c.Item4) == 0))
        { joined.Add(b); pending.Enqueue(b); }
        while (pending.Count > 0)
        {
            var b = pending.Dequeue();
            foreach (var (dx, dy, dz) in Directions)
            {
                var next = (b.Item1, b.Item2 + dx, b.Item3 + dy, b.Item4 + dz);
                if (blocks.Contains(next) && joined.Add(next))
                    pending.Enqueue(next);
            }
        }
        return joined;
    }

    /// <summary>
    /// Random builds and removals at random turns, many steps on every piece: every block left
    /// standing stays joined to the body by a run of blocks.
    /// </summary>
    static bool AB6RandomWalk()
    {
        int built = 0, removed = 0, brought = 0;
        int deepest = 0;
        foreach (var kind in Kinds)
        {
            // The seed is fixed for each piece kind, so a failure at a given step repeats on every
            // run.
            var rng = new Random(1000 + (int)kind);
            var rig = new Rig(kind);
            ForgeMaterial[] materials = { ForgeMaterial.Leather, ForgeMaterial.Iron, ForgeMaterial.Brass };
            for (int step = 0; step < 360; step++)
            {
                rig.Placing = materials[rng.Next(materials.Length)];
                // The yaw is anywhere in a full turn. The pitch stays within ±1.1 rad, just short
                // of straight up or down.
                rig.Turn((float)(rng.NextDouble() * MathF.PI * 2), (float)(rng.NextDouble() * 2.2 - 1.1));
                rig.Frame();
                var drawn = rig.Faces();
                // Taking off is rarer than building, so the piles grow deep enough to reach the outermost layer.
                bool wantRemove = rig.Design.BlockCount() > 0 && rng.Next(100) < 30;
                var saw = drawn.Where(f => rig.IsTop(f) && (wantRemove ? f.Kind == ArmourShellView.FacetKind.Block : f.Builds)).ToList();
                if (saw.Count == 0)
                    continue; // the turn put the face edge on; the next one finds another

                var aim = saw[rng.Next(saw.Count)];
                var before = rig.Design.SidedCells().Select(c => (c.Item1, c.Item2, c.Item3, c.Item4)).ToHashSet();
                if (wantRemove)
                {
                    // The expected result is worked out before the click, from the model, by
                    // dropping the aimed block. It is the set of cells still joined to the body.
                    var againAt = Joined(rig.Design, (aim.Side, aim.X, aim.Y, aim.Z));
                    rig.ClickRight(aim.Centre);
                    var after = rig.Design.SidedCells().Select(c => (c.Item1, c.Item2, c.Item3, c.Item4)).ToHashSet();
                    if (!after.SetEquals(againAt))
                        return Say($"{kind} step {step}: after taking off ({aim.X}, {aim.Y}, {aim.Z}) {after.Count} blocks remain and the model says {againAt.Count}");
                    // A pile above it comes down with it: sometimes a great deal.
                    if (before.Count - after.Count > 1) brought++;
                    removed++;
                }
                else
                {
                    rig.Click(aim.Centre);
                    var beyond = (aim.Side, aim.X + aim.Dx, aim.Y + aim.Dy, aim.Z + aim.Dz);
                    if (rig.Design.At(beyond.Item1, beyond.Item2, beyond.Item3, beyond.Item4) != rig.Placing)
                        return Say($"{kind} step {step}: the click on ({aim.X}, {aim.Y}, {aim.Z}) looking ({aim.Dx}, {aim.Dy}, {aim.Dz}) did not build {rig.Placing} beyond it");
                    if (rig.Design.BlockCount() != before.Count + 1)
                        return Say($"{kind} step {step}: a click built {rig.Design.BlockCount() - before.Count} blocks");
                    built++;
                }

                var after2 = rig.Design.SidedCells().Select(c => (c.Item1, c.Item2, c.Item3, c.Item4)).ToHashSet();
                if (!after2.SetEquals(Joined(rig.Design)))
                    return Say($"{kind} step {step}: a block is left that no run of blocks joins to the body");
                foreach (var b in after2)
                    deepest = Math.Max(deepest, rig.Design.LayerOf(b.Item1, b.Item2, b.Item3, b.Item4).GetValueOrDefault(-1) + 1);
            }
        }
        // These thresholds say the walk exercised enough: at least 400 builds, 100 removals, 3
        // cascades and all four layers. A seed change that starves any of them fails here.
        if (built < 400 || removed < 100 || brought < 3 || deepest != 4)
            return Say($"the walk was too thin to say anything: {built} builds, {removed} removals, {brought} that brought something down with them, {deepest} layers reached");
        Console.WriteLine($"    {built} clicks built and {removed} right clicks removed over four pieces ({brought} took more than the one block), every block joined to the body throughout, {deepest} layers reached");
        return true;
    }

    /// <summary>Each wrapping is drawn with a faint tint of its own, and the key keeps them in order.</summary>
    static bool AB7Tint()
    {
        var rig = new Rig(ArmourPieceKind.Chest);
        rig.Turn(0, 0);
        var (side, x, y, z) = FrontColumn(rig.Design);
        // This builds a stepped pile: 7×7 on layer 1, then 5×5, 3×3 and 1×1, each centred on the
        // front column. Every block rests on one below, so all four layers have fronts facing the
        // viewer.
        for (int layer = 0; layer < 4; layer++)
        for (int dy = -(3 - layer); dy <= 3 - layer; dy++)
        for (int dx = -(3 - layer); dx <= 3 - layer; dx++)
            if (!rig.Design.TryPlace(side, x + dx, y + dy, z + 1 + layer, ForgeMaterial.Iron))
                return Say($"the pile would not go down at layer {layer + 1}");

        rig.Frame();
        var material = new Vector4(SceneRenderer.ParseHex(ForgeMaterials.Get(ForgeMaterial.Iron).SwatchHex), 1);
        var drawn = new Vector4[4];
        for (int layer = 0; layer < 4; layer++)
        {
            // Every block is the one material, so the fronts of a layer are drawn in one colour.
            var colours = rig.Faces()
                .Where(f => f.Kind == ArmourShellView.FacetKind.Block && f.Dz == 1 && rig.Design.LayerOf(f.Side, f.X, f.Y, f.Z) == layer)
                .Select(f => f.Colour).Distinct().ToList();
            if (colours.Count != 1)
                return Say($"layer {layer + 1}: its fronts are drawn in {colours.Count} colours, not one");
            drawn[layer] = colours[0];

            // The front is the material tinted for its layer, shaded as a front is.
            var tinted = ArmourShellView.Tinted(material, layer);
            // 0.82 is the flat shade for a front (dz = 1) face, the same value as in the body
            // shading table.
            var tintPure = new Vector4(tinted.X * 0.82f, tinted.Y * 0.82f, tinted.Z * 0.82f, tinted.W);
            if (MathF.Abs(tintPure.X - drawn[layer].X) > 0.01f || MathF.Abs(tintPure.Y - drawn[layer].Y) > 0.01f || MathF.Abs(tintPure.Z - drawn[layer].Z) > 0.01f)
                return Say($"layer {layer + 1}: drawn {drawn[layer]}, and the material tinted for it is {tintPure}");

            // Each channel drifts toward the layer's tint by no more than a fifth of the way.
            var pull = ArmourShellView.LayerTint(layer);
            foreach (var (basic, target, after) in new[] { (material.X, pull.X, tinted.X), (material.Y, pull.Y, tinted.Y), (material.Z, pull.Z, tinted.Z) })
                if (MathF.Abs(after - basic) > 0.2f * MathF.Abs(target - basic) + 0.0001f)
                    return Say($"layer {layer + 1}'s tint moves a channel from {basic:F2} to {after:F2} toward {target:F2}: more than a fifth of the way");
        }
        for (int a = 0; a < 4; a++)
        for (int b = a + 1; b < 4; b++)
        {
            float gap = MathF.Max(MathF.Abs(drawn[a].X - drawn[b].X), MathF.Max(MathF.Abs(drawn[a].Y - drawn[b].Y), MathF.Abs(drawn[a].Z - drawn[b].Z)));
            // 0.02 in the largest channel is the smallest gap accepted for two layers to be told
            // apart.
            if (gap < 0.02f)
                return Say($"layers {a + 1} and {b + 1} are drawn in colours {gap:F3} apart: they cannot be told apart");
        }

        // The forge's key draws one swatch per layer, in those same tints.
        var database = new ItemDatabase(Paths.Items, true);
        database.Load();
        var ui = new UiRenderer();
        var widgets = new Widgets(ui);
        var forge = new ArmourForgeScreen(widgets, database);
        forge.StartDesignForChecks(ArmourPieceKind.Chest);
        ui.Begin(W, H);
        widgets.BeginFrame(new Vector2(-1, -1));
        forge.Draw(W, H);
        var queued = ui.QueuedForChecks();
        for (int layer = 0; layer < 4; layer++)
        {
            var tint = ArmourShellView.LayerTint(layer);
            // The key's swatches are picked out as 14×14 quads, with half a pixel of slack.
            if (!queued.Any(q => MathF.Abs(q.W - 14) < .5f && MathF.Abs(q.H - 14) < .5f &&
                                MathF.Abs(q.Colour.X - tint.X) < .01f && MathF.Abs(q.Colour.Y - tint.Y) < .01f && MathF.Abs(q.Colour.Z - tint.Z) < .01f))
                return Say($"the key has no swatch in layer {layer + 1}'s tint");
        }
        Console.WriteLine("    four layers, four tints, each a faint step off the material's own colour and told apart; the key's swatches are the same four");
        return true;
    }

    /// <summary>The words the screen uses are read off the drawn glyphs.</summary>
    static bool AB8Words()
    {
        var database = new ItemDatabase(Paths.Items, true);
        database.Load();
        foreach (var kind in Kinds)
        {
            var ui = new UiRenderer();
            var widgets = new Widgets(ui);
            var forge = new ArmourForgeScreen(widgets, database);
            forge.StartDesignForChecks(kind);
            var design = forge.DesignForChecks;
            var (side, x, y, z) = FrontColumn(design);

            // Five on the layer on the body, three on the next, one above that and none on the outermost.
            int[] counts = { 5, 3, 1, 0 };
            for (int layer = 0; layer < 4; layer++)
                for (int i = 0; i < counts[layer]; i++)
                    if (!design.TryPlace(side, x - (counts[layer] - 1) / 2 + i, y, z + 1 + layer, ForgeMaterial.Iron))
                        return Say($"{kind}: the blocks to count would not go down");

            ui.Begin(W, H);
            widgets.BeginFrame(new Vector2(-1, -1));
            forge.Draw(W, H);
            var written = PhysicsSelfTest.ReadBack(ui);
            var texts = written.Select(static r => r.Text).ToList();
            var text = string.Join("\n", texts);

            for (int layer = 0; layer < 4; layer++)
            {
                if (design.BlockCountOn(layer) != counts[layer])
                    return Say($"{kind}: layer {layer + 1} holds {design.BlockCountOn(layer)} blocks, and {counts[layer]} were put on it");
                var at = written.Where(r => r.Text == $"LAYER {layer + 1}")
                    .Select(static r => (PhysicsSelfTest.Written?)r).FirstOrDefault();
                if (at is not PhysicsSelfTest.Written heading)
                    return Say($"{kind}: the key does not say LAYER {layer + 1}");
                // The count has to sit under its heading: in the same column within 1 px, and
                // below it by less than 30 px.
                if (!written.Any(r => r.Text == $"{counts[layer]} BLOCKS" && MathF.Abs(r.X - heading.X) < 1 && r.Y > heading.Y && r.Y - heading.Y < 30))
                    return Say($"{kind}: under LAYER {layer + 1} the key does not say {counts[layer]} BLOCKS");
            }
            if (design.BlockCount() != counts.Sum())
                return Say($"{kind}: {design.BlockCount()} blocks went down, not {counts.Sum()}");
            if (Enumerable.Range(0, 4).Sum(design.BlockCountOn) != design.BlockCount())
                return Say($"{kind}: the layers' counts do not add up to the piece's");
            if (text.Contains("SHELL"))
                return Say($"{kind}: the screen still speaks of a SHELL: {string.Join(" | ", texts.Where(t => t.Contains("SHELL")))}");
            if (!written.Any(t => t.Text.StartsWith("CLICK A FACE TO BUILD ON IT")))
                return Say($"{kind}: the screen does not tell the player to click a face");
            var (rx0, rx1, ry0, ry1, rz0, rz1) = design.LayerBox(design.Sides[0], 3);
            // The room is the outermost layer's box in cells. For example, a box spanning x 0..6,
            // y 0..8 and z 0..4 reads "UP TO 7 X 9 X 5".
            var room = $"UP TO {rx1 - rx0 + 1} X {ry1 - ry0 + 1} X {rz1 - rz0 + 1}";
            if (!written.Any(t => t.Text.StartsWith(room)))
                return Say($"{kind}: the room the piece may take, {room}, is not said");
        }

        // And the armorer's bench says the same.
        var bench = File.ReadAllText(Path.Combine(SourceRoot(), "Core", "JobBenchScreen.cs"));
        // The bench is checked by searching its source text rather than drawing it. Renaming these
        // strings there breaks this check.
        foreach (var word in new[] { "CLICK A FACE TO HAMMER A BLOCK ON", "$\"LAYER {layer + 1} - {shell.BlockCountOn(layer)}\"" })
            if (!bench.Contains(word)) return Say("the armorer's bench no longer says " + word);
        Console.WriteLine("    the key to LAYER 1 to LAYER 4 with their counts, the instruction to click a face and the room the piece may take, on four pieces; no SHELL");
        return true;
    }

    /// <summary>A click presses and releases without the pointer having gone anywhere, so a
    /// drag has to be told apart from a press by how far the pointer went, not by whether the
    /// button stayed down.</summary>
    static bool AB9DragIsNotAClick()
    {
        var rig = new Rig(ArmourPieceKind.Helmet);
        rig.Frame();
        var on = new Vector2(Hole.X + Hole.W * .5f, Hole.Y + Hole.H * .5f);
        var (yawBefore, pitchBefore) = rig.View.TurnedForChecks;

        // A hand shakes on the button: three pixels is a click, not a turn.
        rig.View.OnPointerDown(on);
        rig.View.OnPointerMove(on + new Vector2(1, 0));
        rig.View.OnPointerMove(on + new Vector2(1, 1));
        rig.View.OnPointerMove(on + new Vector2(2, 1));
        var (yawAfter, pitchAfter) = rig.View.TurnedForChecks;
        if (yawAfter != yawBefore || pitchAfter != pitchBefore)
            return Say("a three-pixel wiggle turned the piece");
        if (rig.View.OnPointerUp())
            return Say("a three-pixel wiggle was taken for a turn");

        // ...and one that came back to the spot it was pressed at is that click too,
        // whatever it wandered off to and whatever it was held for.
        rig.View.OnPointerDown(on);
        // The pointer bounces between +2 and 0 six times, for about 10 px of travel, without ever
        // being more than 2 px from the press.
        for (int i = 0; i < 6; i++)
            rig.View.OnPointerMove(on + new Vector2(i % 2 == 0 ? 2 : 0, 0));
        if (rig.View.TurnedForChecks is var turnedAfter && (turnedAfter.Yaw != yawBefore || turnedAfter.Pitch != pitchBefore))
            return Say("a jitter of two pixels turned the piece");
        if (rig.View.OnPointerUp())
            return Say("a hand that shook on the button and came back was taken for a turn, and its click lost");

        // A deliberate drag is far enough, however slowly it goes: twenty-four pixels of it,
        // one pixel a move, the way a pointer crawls.
        rig.View.OnPointerDown(on);
        // Each move is 1 px, so a test based on per-move speed would never trip. Only the total
        // distance does.
        for (int i = 1; i <= 24; i++)
            rig.View.OnPointerMove(on + new Vector2(i, 0));
        if (!rig.View.OnPointerUp())
            return Say("a slow drag of twenty-four pixels was taken for a click, and would have built where it ended");
        if (rig.View.TurnedForChecks is var turned && (turned.Yaw == yawBefore && turned.Pitch == pitchBefore))
            return Say("a slow drag of twenty-four pixels did not turn the piece");

        // And a drag that came back to where it began has moved as far as it is wide.
        rig.View.OnPointerDown(on);
        // The pointer goes out 20 px and back 20 px, ending where it was pressed. The drag counts
        // by the 40 px travelled, not by its net distance of 0.
        for (int i = 1; i <= 20; i++)
            rig.View.OnPointerMove(on + new Vector2(i, 0));
        for (int i = 19; i >= 0; i--)
            rig.View.OnPointerMove(on + new Vector2(i, 0));
        if (!rig.View.OnPointerUp())
            return Say("a drag that came back to the place it was pressed was taken for a click");

        // A fresh press after a drag starts over: a pixel's move is a click again.
        rig.View.OnPointerDown(on);
        // The travel count has to reset on each press. Otherwise the previous drag's distance
        // would turn this 1 px press into a drag.
        rig.View.OnPointerMove(on + new Vector2(1, 0));
        if (rig.View.OnPointerUp())
            return Say("a press after a drag was still taken for a turn");

        // A press on the page beside the carved hole turns nothing.
        var beside = new Vector2(Hole.X - 40, Hole.Y - 40);
        var (yawBeside, pitchBeside) = rig.View.TurnedForChecks;
        rig.View.OnPointerDown(beside);
        rig.View.OnPointerMove(beside + new Vector2(30, 30));
        if (rig.View.OnPointerUp()
            || rig.View.TurnedForChecks is var turnedBeside && (turnedBeside.Yaw != yawBeside || turnedBeside.Pitch != pitchBeside))
            return Say("a drag that began outside the piece's room turned it");

        Console.WriteLine("    a wiggle of three pixels is a click and turns nothing; a slow drag of twenty-four is a turn however small each step; a drag from outside turns nothing");
        return true;
    }

    /// <summary>Every design the library ships draws all of its blocks, and each one once.</summary>
    static bool AB10Shipped()
    {
        var database = new ItemDatabase(Paths.Items, true);
        database.Load();
        var designs = database.All.Where(i => i.ArmourForge is not null).OrderBy(i => i.Id, StringComparer.Ordinal).ToList();
        if (designs.Count < 20) return Say($"only {designs.Count} shipped armour designs were found");

        (float Yaw, float Pitch)[] views = { (0.7f, HomeTilt), (2.5f, -0.3f) };
        int blocks = 0, faces = 0;
        foreach (var item in designs)
        foreach (var (yaw, pitch) in views)
        {
            var design = new ArmourForgeDesign(item.ArmourForge!.Clone());
            var rig = new Rig(design);
            rig.Turn(yaw, pitch);
            int placed = design.BlockCount();
            if (placed != item.ArmourForge!.Cells.Count)
                return Say($"{item.Id}: the piece holds {item.ArmourForge!.Cells.Count} blocks and {placed} opened");
            rig.Frame();
            if (design.BlockCount() != placed) return Say(item.Id + ": drawing it changed it");

            // Every block face turned toward the viewer, with no block beside it and not inside
            // the body, shows; none may be drawn twice.
            var toward = new HashSet<(ArmourSide, int, int, int, int, int, int)>();
            foreach (var (side, x, y, z, _) in design.SidedCells())
            {
                var (x0, x1, y0, y1, z0, z1) = design.BodyOf(side);
                foreach (var (dx, dy, dz) in Directions)
                {
                    int qx = x + dx, qy = y + dy, qz = z + dz;
                    bool inside = qx >= x0 && qx <= x1 && qy >= y0 && qy <= y1 && qz >= z0 && qz <= z1;
                    if (FacesViewer((dx, dy, dz), yaw, pitch) &&
                        design.At(side, qx, qy, qz) is null && !inside)
                        toward.Add((side, x, y, z, dx, dy, dz));
                }
            }
            var faces2 = rig.Faces().Where(f => f.Kind == ArmourShellView.FacetKind.Block)
                .Select(f => (f.Side, f.X, f.Y, f.Z, f.Dx, f.Dy, f.Dz)).ToList();
            if (faces2.Count != faces2.Distinct().Count())
                return Say(item.Id + ": a block's face is drawn twice");
            if (!toward.SetEquals(faces2))
                return Say($"{item.Id} at {yaw:F1}/{pitch:F1}: {toward.Count} faces show and {faces2.Count} are drawn " +
                           $"({toward.Except(faces2).Count()} missing, {faces2.Except(toward).Count()} too many)");
            blocks += placed;
            faces += faces2.Count;
        }
        Console.WriteLine($"    {designs.Count} shipped designs, {blocks / views.Length} blocks in all, {faces / views.Length} faces showing a turn on average, every one drawn once and none that is buried; all opened with every block they were saved with");
        return true;
    }

    /// <summary>
    /// The face the pointer is on lights up when a click there would do something - built on,
    /// or taken off - and every other face of the piece is drawn the way the pointer left it.
    /// What is drawn is exactly what the click would act on, so the bench says where a build or
    /// a removal is about to land.
    /// </summary>
    static bool AB12Hover()
    {
        int lit = 0, dark = 0, touched = 0;
        foreach (var kind in Kinds)
        {
            var design = Fresh(kind);
            var (side, x, y, z) = FrontColumn(design);
            for (int layer = 1; layer <= 4; layer++)
                design.TryPlace(side, x, y, z + layer, ForgeMaterial.Iron);

            // Turned several ways, so a flat is found that is not the one facing the viewer.
            foreach (var (yaw, pitch) in new (float, float)[] { (0.7f, HomeTilt), (0, 0), (2.4f, -0.8f), (-0.8f, -0.6f), (0.2f, 0.9f) })
            {
                var rig = new Rig(design);
                rig.Turn(yaw, pitch);
                rig.Frame();
                var atRest = rig.Ui.QueuedForChecks();

                // Every fifth top face is sampled. Without the IsTop filter, the pointer could
                // land on a face hidden behind another.
                foreach (var face in rig.Faces().Where(rig.IsTop).Where((_, i) => i % 5 == 0))
                {
                    rig.Frame(face.Centre);
                    var hover = rig.View.HoveredForChecks;
                    var under = rig.Ui.QueuedForChecks();
                    // Hovering may only recolour quads, never add or drop them. The index-by-index
                    // colour comparison below relies on that.
                    if (under.Count != atRest.Count)
                        return Say($"{kind}: the pointer changed how many quads are drawn ({atRest.Count} -> {under.Count})");
                    var changed = new List<int>();
                    for (int i = 0; i < under.Count; i++)
                        if (under[i].Colour != atRest[i].Colour) changed.Add(i);

                    bool wants = face.Builds || face.Kind == ArmourShellView.FacetKind.Block;
                    if (wants)
                    {
                        // At most three quads change, each painted lighter, and one of them holds the pointer.
                        bool few = changed.Count > 0 && changed.Count <= 3 && changed.All(q => under[q].Colour.X + under[q].Colour.Y + under[q].Colour.Z
                                                                                              > atRest[q].Colour.X + atRest[q].Colour.Y + atRest[q].Colour.Z);
                        bool holds = changed.Any(q =>
                        {
                            var (c0, c1, c2, c3) = rig.Ui.CornersForChecks(q);
                            return Widgets.InQuad(new[] { c0, c1, c2, c3 }, face.Centre);
                        });
                        if (!few || !holds)
                            return Say($"{kind} at {yaw:F1}/{pitch:F1}: the face at ({face.X}, {face.Y}, {face.Z}) looking ({face.Dx}, {face.Dy}, {face.Dz}) is picked but is not painted lighter under the pointer ({changed.Count} quads changed)");
                        touched++;
                    }
                    else if (changed.Count != 0)
                        return Say($"{kind} at {yaw:F1}/{pitch:F1}: a face that builds nothing was painted differently under the pointer");

                    // A face lights exactly when a click on it would build or take a block off.
                    bool acts = face.Builds || face.Kind == ArmourShellView.FacetKind.Block;
                    bool thisOne = hover is { } now
                               && now.Kind == face.Kind && now.Side == face.Side
                               && now.X == face.X && now.Y == face.Y && now.Z == face.Z
                               && now.Dx == face.Dx && now.Dy == face.Dy && now.Dz == face.Dz;
                    if (acts && !thisOne)
                        return Say($"{kind} at {yaw:F1}/{pitch:F1}: the {face.Kind} face at ({face.X}, {face.Y}, {face.Z}) looking ({face.Dx}, {face.Dy}, {face.Dz}) would act on a click and does not light ({hover})");
                    if (!acts && hover is not null)
                        return Say($"{kind} at {yaw:F1}/{pitch:F1}: the face at ({face.X}, {face.Y}, {face.Z}) looking ({face.Dx}, {face.Dy}, {face.Dz}) builds nothing and removes nothing, and lights");
                    if (acts) lit++; else dark++;
                }

                // And where the pointer is on the rig and on nothing else, nothing lights.
                rig.Frame(new Vector2(Hole.X + 2, Hole.Y + 2));
                if (rig.View.HoveredForChecks is not null)
                    return Say($"{kind}: a face lights with the pointer over empty space");
            }
        }

        // The helmet's eyes: the pointer on one lights at least two of the quads under it,
        // the face of the body and the eye.
        var head = new Rig(ArmourPieceKind.Helmet);
        head.Turn(0.7f, HomeTilt);
        head.Frame();
        // The quads at rest, to compare against.
        var atEyesRest = head.Ui.QueuedForChecks();
        int eyes = 0;
        foreach (var eye in head.Faces().Where(f => f.Kind == ArmourShellView.FacetKind.Detail))
        {
            head.Frame(eye.Centre);
            var over = head.Ui.QueuedForChecks();
            var changed = new List<int>();
            // If the quad count changed, the loop does not run. No quad is then counted as
            // changed, and the eye check below fails.
            for (int i = 0; i < over.Count && over.Count == atEyesRest.Count; i++)
                if (over[i].Colour != atEyesRest[i].Colour) changed.Add(i);
            int underThis = changed.Count(q =>
            {
                var (c0, c1, c2, c3) = head.Ui.CornersForChecks(q);
                return Widgets.InQuad(new[] { c0, c1, c2, c3 }, eye.Centre);
            });
            if (underThis < 2)
                return Say($"the pointer on an eye lit {underThis} of the quads under it (the body face and the eye are both wanted)");
            eyes++;
        }
        if (eyes < 10) return Say($"only {eyes} eyes were found on the helmet");
        if (lit < 40 || dark < 1) return Say($"the pointer was held over {lit} faces that act and {dark} that do not: too few to say anything");
        if (touched < lit) return Say($"{lit} faces were picked and {touched} painted lighter");
        Console.WriteLine($"    {lit} faces that would act on a click lit under the pointer (all {touched} painted lighter; so were all {eyes} eyes of the helmet), {dark} that would not stayed dark, and empty space lit nothing");
        return true;
    }

    /// <summary>
    /// A view that is not interactive - the armorer's piece waiting on a verdict or being
    /// looked over - is drawn and does nothing: no block builds, none comes off, nothing is
    /// lit, and no sound is heard. On a live view a click that builds nothing makes no sound.
    /// </summary>
    static bool AB13Quiet()
    {
        foreach (var kind in Kinds)
        {
            var design = Fresh(kind);
            var (side, x, y, z) = FrontColumn(design);
            if (!design.TryPlace(side, x, y, z + 1, ForgeMaterial.Iron))
                return Say($"{kind}: the block to work on would not go down");

            var rig = new Rig(design) { Interactive = false };
            rig.Turn(0, 0);
            rig.Frame();
            if (rig.Faces().Count == 0) return Say($"{kind}: a view that is not interactive draws nothing");
            Vector2 onTheFront = rig.View.ScreenOfForChecks(side, new(x + 1, y, z + .5f));
            Vector2 onTheOuter = rig.View.ScreenOfForChecks(side, new(x, y, z + 1.5f));

            // Nothing answers the pointer.
            rig.Frame(onTheFront);
            if (rig.View.HoveredForChecks is not null)
                return Say($"{kind}: a face lights in a view that is not interactive");
            // The sound counter is read after a frame and before the clicks, so only the clicks'
            // own sounds are compared.
            int heardAtRest = rig.Widgets.ClicksHeardForChecks;

            // Neither button acts and no sound is heard - on the body, on a built block.
            rig.Click(onTheFront);
            rig.ClickRight(onTheOuter);
            if (design.BlockCount() != 1 || rig.Placed != 0 || rig.Removed != 0)
                return Say($"{kind}: a view that is not interactive built or removed a block");
            if (rig.Widgets.ClicksHeardForChecks != heardAtRest)
                return Say($"{kind}: a view that is not interactive made a click sound");

            // And when it is, a build that lands is heard, a refusal is not, and a right click
            // on the body - which has nothing on it - is not either: a sound with nothing under
            // it is not what the sound is for.
            var live = new Rig(kind);
            live.Turn(0, 0);
            live.Frame();
            Vector2 aim = live.View.ScreenOfForChecks(side, new(x, y, z + .5f));
            for (int layer = 0; layer < 4; layer++)
            {
                live.Frame();
                int heard = live.Widgets.ClicksHeardForChecks;
                live.Click(aim);
                if (live.Widgets.ClicksHeardForChecks != heard + 1)
                    return Say($"{kind}: a click that built a block was not heard");
            }
            live.Frame();
            int heardAtFifth = live.Widgets.ClicksHeardForChecks;
            live.Click(aim);
            if (live.Design.BlockCount() != 4) return Say($"{kind}: the fifth block was built");
            if (live.Widgets.ClicksHeardForChecks != heardAtFifth) return Say($"{kind}: a click that built nothing was heard as if it had");
            live.Frame();
            live.ClickRight(aim);
            // The right click that takes the fourth block off must be heard exactly once, on top
            // of the count at the refused fifth.
            if (live.Design.BlockCount() != 3 || live.Widgets.ClicksHeardForChecks != heardAtFifth + 1)
                return Say($"{kind}: taking a block off with a right click was not heard once");
            var clean = new Rig(kind);
            clean.Turn(0, 0);
            clean.Frame();
            clean.ClickRight(clean.View.ScreenOfForChecks(side, new(x, y, z + .5f)));
            if (clean.Widgets.ClicksHeardForChecks != 0)
                return Say($"{kind}: a right click on the bare body was heard");
        }
        Console.WriteLine("    a view that is not interactive builds, removes, lights and sounds nothing; a build is heard, a refusal and a right click on the body are not, a block taken off is");
        return true;
    }

    /// <summary>
    /// The armorer's bench, drawn: a click on a face of the piece while it is being made lays a
    /// block, a right click takes one off, a drag turns it - and from the moment the hand-in
    /// goes up there is no click a player can make that does anything: not while the server's
    /// verdict is being waited on, and not after the piece behind it has been scrapped.
    /// </summary>
    static bool AB14Bench()
    {
        var database = new ItemDatabase(Paths.Items, true);
        database.Load();
        var vault = new AssetDatabase(Paths.AssetDesigns);
        vault.Load();
        var task = TradeJobs.Pick(TradeJobs.Pool(database, vault, JobTrade.Armorer, 1), new Random(5));
        if (task is null) return Say("FLOOR: the library set no armorer piece");

        var ui = new UiRenderer();
        var widgets = new Widgets(ui);
        var bench = new JobBenchScreen(widgets);
        int struck = 0;
        bench.Struck += () => struck++;
        // The job is given 60 seconds; Update(61) below runs the clock past that.
        bench.OpenServed("Odo", JobTrade.Armorer, task, 60);

        // One frame of the bench, with the pointer where it is given.
        void Frame(Vector2? pointer = null)
        {
            ui.Begin(W, H);
            widgets.BeginFrame(pointer ?? new Vector2(-1, -1));
            bench.Draw(W, H);
        }
        // The centre of the first wanted face that is the one on top where it is drawn.
        Vector2? Aim(Func<(ArmourShellView.FacetKind Kind, ArmourSide Side, int X, int Y, int Z, int Dx, int Dy, int Dz, bool Builds, Vector4 Colour, Vector2 Centre), bool> want)
        {
            var view = bench.ShellViewForChecks;
            foreach (var f in FacesOf(view).Where(want))
            {
                // Unlike Rig.IsTop, Side is not compared here. On the bench the side is taken to
                // follow from the position.
                if (view.TopFacetForChecks(f.Centre) is { } top && top.Kind == f.Kind
                    && top.X == f.X && top.Y == f.Y && top.Z == f.Z
                    && top.Dx == f.Dx && top.Dy == f.Dy && top.Dz == f.Dz)
                    return f.Centre;
            }
            return null;
        }
        // A press and a release on the same spot.
        void Click(Vector2 at)
        {
            bench.OnPointerDown(at);
            // The press and release are at the same point, so the view sees no travel and treats
            // this as a click.
            bench.OnPointerUp(at);
        }

        Frame();
        var design = bench.ShellForChecks;
        if (design is null) return Say("the armorer's bench opened a piece with no shell to build on");

        // A click on the body lays a block and strikes once.
        if (Aim(f => f.Kind == ArmourShellView.FacetKind.Body && f.Builds) is Vector2 onBody)
            Click(onBody);
        else return Say("no face of the body can be aimed at on the bench");
        if (design.BlockCount() != 1 || struck != 1)
            return Say($"a click on a face laid {design.BlockCount()} block(s) and {struck} hammer blow(s) on the bench, not one of each");

        // A right click on the block takes it off and wields nothing.
        Frame();
        if (Aim(f => f.Kind == ArmourShellView.FacetKind.Block) is Vector2 onBlock)
            bench.OnPointerRightDown(onBlock);
        else return Say("the block just laid cannot be aimed at on the bench");
        if (design.BlockCount() != 0 || struck != 1)
            return Say("a right click on the block did not take it off at the bench");

        // A drag on the page turns the piece and lays nothing.
        Frame();
        if (Aim(f => f.Kind == ArmourShellView.FacetKind.Body && f.Builds) is not Vector2 dragFrom)
            return Say("no face of the body can be aimed at to drag from");
        var before = bench.ShellViewForChecks.TurnedForChecks;
        // The drag moves 30 px across and 12 down, about 32 px in all, well past the wiggle
        // allowed in AB9.
        var dragTo = dragFrom + new Vector2(30, 12);
        bench.OnPointerDown(dragFrom);
        bench.OnPointerMove(dragTo);
        bench.OnPointerUp(dragTo);
        if (design.BlockCount() != 0) return Say("a drag across the bench laid a block");
        if (bench.ShellViewForChecks.TurnedForChecks.Yaw == before.Yaw && bench.ShellViewForChecks.TurnedForChecks.Pitch == before.Pitch)
            return Say("a drag across the bench did not turn the piece");

        // And it can still be built on afterwards - turned, the click lands where it is.
        Frame();
        // If no face is found, .Value throws. Check catches the exception and reports this check
        // as failed.
        Click(Aim(f => f.Kind == ArmourShellView.FacetKind.Body && f.Builds)!.Value);
        Frame();
        Vector2? again = Aim(f => f.Kind == ArmourShellView.FacetKind.Block);
        if (design.BlockCount() != 1 || again is null)
            return Say("the bench would not lay a block again after taking one off");

        // From the moment the hand-in goes up, no click can lay or take anything off.
        bench.Update(61);                 // the clock has run out before the piece was handed in
        Frame();
        // Once the clock runs out, a face may still be found and clicked. The check is that the
        // block count stays at 1.
        if (Aim(f => f.Kind == ArmourShellView.FacetKind.Body && f.Builds) is Vector2 onAwaiting)
            Click(onAwaiting);
        if (design.BlockCount() != 1) return Say($"the bench laid a block while the verdict was awaited ({design.BlockCount()} blocks)");
        if (Aim(f => f.Kind == ArmourShellView.FacetKind.Block) is Vector2 atAwaiting)
            bench.OnPointerRightDown(atAwaiting);
        if (design.BlockCount() != 1) return Say("the bench took a block off while the verdict was awaited");

        // The verdict refuses the piece, and the clock has scrapped it.
        bench.Refused("THE CRAFTSMAN IS NOT FOOLED - THAT WAS FAR TOO FAST");
        Frame();
        if (Aim(f => f.Kind == ArmourShellView.FacetKind.Body && f.Builds) is Vector2 onScrapped)
            Click(onScrapped);
        if (Aim(f => f.Kind == ArmourShellView.FacetKind.Block) is Vector2 atScrapped)
            bench.OnPointerRightDown(atScrapped);
        if (design.BlockCount() != 1)
            return Say($"the bench took or laid a block on a piece the clock had scrapped ({design.BlockCount()} blocks)");

        Console.WriteLine("    the armorer's bench, drawn: a click lays, a right click takes off, and nothing is laid or taken off while the hand-in awaits its verdict or once the clock has scrapped the piece");
        return true;
    }

    /// <summary>The program's source folder, found from the solution file above the build.</summary>
    static string SourceRoot()
    {
        // The search walks up from the build output until it finds the solution file. If there is
        // none, the fallback "." gives a path relative to the working directory.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "Belnozo.slnx"))) dir = dir.Parent;
        return Path.Combine(dir?.FullName ?? ".", "src", "Belnozo");
    }

    /// <summary>
    /// Nothing on the armour build screens is a layer the player picks any more: no selected
    /// layer, no SHELL tabs, a view that reaches every wrapping by turning.
    /// </summary>
    static bool AB11Wiring()
    {
        var core = Path.Combine(SourceRoot(), "Core");
        var forgeSource = File.ReadAllText(Path.Combine(core, "ArmourForgeScreen.cs"));
        var benchSource = File.ReadAllText(Path.Combine(core, "JobBenchScreen.cs"));
        var shellSource = File.ReadAllText(Path.Combine(core, "ArmourShellView.cs"));
        var problems = new List<string>();

        // A layer the player picks arrives as a field, a tab line, or an argument to the
        // view - and each only where it is the armour's own, not another screen's.
        if (forgeSource.Contains("_selectedLayer"))
            problems.Add("the armour forge still has a selected layer");
        // Both spellings of a SHELL tab are looked for: a plain string that starts a placeholder,
        // and an interpolated one.
        if (forgeSource.Contains("\"SHELL {") || forgeSource.Contains("$\"SHELL"))
            problems.Add("the armour forge still draws SHELL tabs");
        if (benchSource.Contains("$\"SHELL"))
            problems.Add("the armorer's bench still draws SHELL tabs");
        // This matches the exact start of the signature. Any parameter added between the design
        // and the material breaks the match.
        if (!shellSource.Contains("public void Draw(ArmourForgeDesign design, ForgeMaterial placing,"))
            problems.Add("the view's Draw takes something between the design and the material (a layer)");
        if (!forgeSource.Contains("_shell.Draw(design, _selectedMaterial,"))
            problems.Add("the armour forge does not draw the shared view with its material");
        if (!benchSource.Contains("_shellView.Draw(shell, (ForgeMaterial)_paint,"))
            problems.Add("the armorer's bench does not draw the shared view with its paint");

        // The forge and the bench draw the one view, keyed with its own tints.
        if (!forgeSource.Contains("ArmourShellView.LayerTint(layer)"))
            problems.Add("the forge's key does not take its swatches from the view's tints");
        if (!benchSource.Contains("ArmourShellView.LayerTint(layer)"))
            problems.Add("the bench's key does not take its swatches from the view's tints");

        // The bench has no layers to pick between, and its piece is clickable only while laying.
        if (!benchSource.Contains("private int Layers => _shell is not null ? 1"))
            problems.Add("the armourer's bench still counts layers to pick between");
        if (!benchSource.Contains("interactive: Laying"))
            problems.Add("the armorer's bench draws its piece clickable whether or not it is laying");

        // A face that builds nothing is silent, and the bench opens on no layer.
        if (!shellSource.Contains("silent: facet.Target is null"))
            problems.Add("a face that builds nothing is no longer silent");
        if (benchSource.Contains("_layer = task.Cells"))
            problems.Add("the armorer's bench still opens on the innermost layer a piece touches");

        foreach (var p in problems) Console.WriteLine("    " + p);
        return problems.Count == 0;
    }

    // ---------- plumbing ----------

    static Belnozo.Items.ArmourForgeDesign Fresh(Belnozo.Items.ArmourPieceKind kind) => new(kind);

    /// <summary>
    /// Say prints the reason and returns false, so `return Say(...)` fails the check with that
    /// message.
    /// </summary>
    static bool Say(string why)
    {
        Console.WriteLine("    " + why);
        return false;
    }

    /// <summary>
    /// Each check counts 1 toward the failure total, whether it returned false or threw. An
    /// exception's stack is printed and the remaining checks still run.
    /// </summary>
    static int Check(string what, Func<bool> check)
    {
        bool ok;
        try { ok = check(); }
        catch (Exception ex) { Console.WriteLine($"  FAIL  {what} - threw {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}"); return 1; }
        Console.WriteLine((ok ? "  pass  " : "  FAIL  ") + what);
        return ok ? 0 : 1;
    }

    public static int Run()
    {
        int problems = 0;
        problems += Check("AB1 THE BASE: every piece stands on its own body part - the head, the torso, each leg, each foot - drawn solid at its true size and in its own colour, every face turned toward the viewer there once and no more, no block anywhere on an empty piece, and what the view offers to build on is what the design allows", AB1Base);
        problems += Check("AB2 CLICK A FACE: a click on a face of the body, and on a face of a block built on it, puts a block on the cell beyond that face - in the material held, on that body part's own side, through the same click that hit it", AB2ClickAFace);
        problems += Check("AB3 FOUR OUT: clicking the same face over and over builds four blocks out from the body, one on each layer in turn, and the fifth is not built - its face takes the click and builds nothing - and a right click takes the outermost off", AB3FourOut);
        problems += Check("AB4 FOUR DEEP EVERY WAY: from the middle of each face of each body part four blocks go out and a fifth does not, wherever the piece is open (a neck, a leg's top, an ankle) the opening is kept, and every such face can be reached by turning the piece to a place where it is the face on top", AB4EveryDirection);
        problems += Check("AB5 A BLOCK HELD UP BY ANOTHER: a right click on a block takes what only it held up off with it, and nothing else - not a neighbour that rests on the body, not the body", AB5Support);
        problems += Check("AB6 NEVER A BLOCK IN THE AIR: a few hundred random clicks and right clicks on random faces at random turns, on every piece, leave every block joined to the body by blocks, build exactly where the face said, and remove exactly what a hand-worked model says", AB6RandomWalk);
        problems += Check("AB7 A FAINT TINT PER LAYER: the same block drawn on each of the four layers wears four different colours, each its own material's colour moved a little toward its layer's tint, and the key's swatches are the tints", AB7Tint);
        problems += Check("AB8 THE WORDS: the forge's screen has no SHELL to pick but a key to LAYER 1 to LAYER 4 with the blocks on each, the instruction to click a face, and the room the piece may take; the armorer's bench says the same", AB8Words);
        problems += Check("AB9 A TURN IS NOT A CLICK: a press that moves the pointer past a few pixels turns the piece and is not a click - however slowly it got there - and one that barely moves turns nothing", AB9DragIsNotAClick);
        problems += Check("AB10 EVERY SHIPPED DESIGN: every armour design in the library opens in the view, and the blocks are drawn face for face - every face that shows, once, and none that is buried", AB10Shipped);
        problems += Check("AB12 THE FACE THAT LIGHTS: the face under the pointer lights when a click there would do something - build on a face of the body or of a block, or take a block off - and does not where the click would do nothing (a neck's opening, empty space)", AB12Hover);
        problems += Check("AB13 QUIET WHERE NOTHING HAPPENS: a view that is not interactive (the armorer's bench waiting on a verdict or being looked over) is drawn and builds nothing, removes nothing, lights nothing and is not heard; and on the forge a click on a face that builds nothing, or a right click on the body, makes no click sound while a click that builds and a right click that takes a block off do", AB13Quiet);
        problems += Check("AB14 THE ARMORER'S BENCH, DRAWN: the real bench on an armour job lays a block on a click on a face, takes it off with a right click, and - once the clock has run out and the piece is handed in for the server's verdict, and after the piece is scrapped - lays and removes nothing", AB14Bench);
        // AB11 runs last. It only reads source files and does not depend on the drawing checks
        // before it.
        problems += Check("AB11 WIRING: no layer is picked anywhere (no selected layer, no SHELL tabs, no layer argument to the view), the forge and the bench both draw the one view and key it with its own tints, and the bench's piece opens on no layer", AB11Wiring);

        Console.WriteLine(problems == 0 ? "All armour build checks passed." : $"{problems} armour build check(s) FAILED.");
        // The return value is the number of failed checks, so 0 means every check passed.
        return problems;
    }
}
