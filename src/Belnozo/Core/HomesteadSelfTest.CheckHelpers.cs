/*
 * Test helpers for the homestead self-test build fixed sample data (owed stock, saved plans,
 * layouts, keep-out strokes, obstacles), drive screens and rigs through clicks, frames and
 * dialogue presses, and compare results. Most checks return a bool or a message string, with null
 * meaning nothing went wrong, and they report failures through Say. Terrain helpers generate
 * chunks on demand and cache them in a caller-owned dictionary, and height functions give
 * predictable test terrain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text.RegularExpressions;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
    internal static Belnozo.World.Homesteads.HomesteadOwed OwedStock()
    {
        return new Belnozo.World.Homesteads.HomesteadOwed
        {
            Deeds = 3,
            Stone = 400,
            Assets = new System.Collections.Generic.List<string>
                {
                    "bench_carpenter",
                    "lamp_post"
                }
        };
    }

    internal static Belnozo.World.Homesteads.SavedPlan SavedBarn()
    {
        return new Belnozo.World.Homesteads.SavedPlan
        {
            Id = "hp_0123456789abcdef",
            Name = "MY BARN",
            Owner = 9L,
            Packed = "H4sIAAAAAAAA"
        };
    }

    /// <summary>
    /// Calls the static method with "x" joined to the name by the platform path separator; the cast
    /// throws if the method does not return a bool.
    /// </summary>
    private static bool IsNeeded(string name, System.Reflection.MethodInfo isNeed)
    {
        return (bool)isNeed.Invoke(null, new object[] { System.IO.Path.Combine("x", name) });
    }

    internal static string WithoutLineComments(string text)
    {
        // Empties lines whose first non-blank characters are //, leaving a blank line in their
        // place; a comment after code on the same line is kept.
        return Regex.Replace(text, "^[ \\t]*//.*$", "", RegexOptions.Multiline);
    }

    /// <summary>
    /// Presses the deed line twice and checks after each press that the press was recorded, the
    /// expected words were said and the lines stayed up, and that no close was requested and no
    /// coins or deeds changed hands; the close handler stays attached to the box afterwards.
    /// </summary>
    private static bool RefusalKeepsVisit(string why, DeedTalk talk, Belnozo.Items.DeedSale sale, string words = null)
    {
        int closed = 0;
        talk.Box.CloseRequested += () => closed++;
        talk.Frame();
        // Coins are read after the first frame so any later change counts as a charge.
        int coins = talk.Player.Coins;
        for (int press = 1; press <= 2; press++)
        {
            if (!talk.Press(DeedBuyLabel) || talk.Bought.Count != press)
                return Say($"    {why}: press {press} of the deed line was not heard");
            string expected = words ?? Belnozo.Items.LandDeeds.Says(sale, 5000, talk.Player);
            // Spaces are removed from the expected words before they are compared with the spoken
            // text.
            if (DeedSpeech(talk) != expected.Replace(" ", ""))
                return Say($"    {why}: the person says '{DeedSpeech(talk)}', not '{expected}'");
            if (!DeedGreetingIsUp(talk, DeedBuyLabel))
                return Say($"    {why}: the lines did not stay: [{string.Join(" | ", DeedLines(talk))}]");
            if (closed != 0)
                return Say("    " + why + ": a refusal closed the conversation");
            if (talk.Player.Coins != coins || HomesteadOffice.DeedsHeld(talk.Player) != 0)
                return Say($"    {why}: a refusal charged {coins - talk.Player.Coins} or handed over {HomesteadOffice.DeedsHeld(talk.Player)}");
        }
        // An unasked-for line is pushed and fully shown to prove that a stray word after the
        // refusals does not end the visit.
        talk.Box.Said("A WORD NOBODY ASKED FOR", true);
        talk.Box.SayItAll();
        talk.Frame();
        return DeedGreetingIsUp(talk, DeedBuyLabel) && closed == 0
            || Say("    " + why + ": a word after the refusal, asked for by nobody, ended the visit");
    }

    private static List<(float, float, float, float, Vector4)> IconQuads(Belnozo.Items.ItemDefinition item, Belnozo.Rendering.UiRenderer ui)
    {
        // A fresh 512 by 512 frame is begun so only this icon's quads are queued; the icon is
        // drawn at (16, 16), 64 across.
        ui.Begin(512, 512);
        Belnozo.Rendering.ItemIcon.Draw(ui, 16f, 16f, 64f, item, 1f);
        return ui.QueuedForChecks().Select(q => (q.X, q.Y, q.W, q.H, q.Colour)).ToList();
    }

    internal static string WithoutCommentLines(string text)
    {
        // Does the same as WithoutLineComments.
        return Regex.Replace(text, "^[ \\t]*//.*$", "", RegexOptions.Multiline);
    }

    private static string GroupMiddle(string id, DialsRig rig)
    {
        // An unknown group id gives an empty string instead of picking a group.
        int group = HomesteadDials.Groups.ToList().FindIndex(g => g.Id == id);
        if (group < 0)
            return "";
        rig.PickGroup(group);
        return Middle(rig.Frame(1920, 1080));
    }

    private static bool WorksOut(int blocks, long snap, long stride, long unit)
    {
        // blocks is widened to long by unit before multiplying; a zero snap or stride throws.
        // Example: 3 blocks of unit 4 give 12, which divides by snap 6 and stride 4, so it works
        // out.
        return blocks * unit % snap == 0L && blocks * unit % stride == 0L;
    }

    private static string TableDialCheck(string dial, Func<Belnozo.World.Homesteads.HomesteadRules, Belnozo.World.Homesteads.HomesteadRules> @set, Func<TableRig, string> act)
    {
        // The rig is built inside TableWithBook so it sees the rules changed by set, and the using
        // block disposes it even if act throws.
        return TableWithBook(@set, () =>
        {
            using (TableRig rig = new TableRig(true))
            {
                rig.Forge.OpenedAtTable();
                rig.Forge.NewPlanForChecks();
                rig.Frame(TableRig.Away);
                rig.Forge.MaterialForChecks("FLOOR");
                string wrong = act(rig);
                // A null from act means the dial passed; otherwise the dial name is prefixed to
                // the message.
                return wrong != null ? dial + ": " + wrong : null;
            }
        });
    }

    private static void NoteWrong(string what, List<string> wrong)
    {
        // Null means no problem, so only real messages are collected.
        if (what != null)
            wrong.Add(what);
    }

    internal static Belnozo.World.Features.SettlementLayout LayoutFor(string id, Action<Belnozo.World.Features.SettlementLayout> @with = null)
    {
        // Every layout helper here starts from the same TableLayout(id, true, 10) and then applies
        // the optional change.
        Belnozo.World.Features.SettlementLayout layout = TableLayout(id, true, 10);
        @with?.Invoke(layout);
        return layout;
    }

    internal static Belnozo.World.Features.SettlementLayout LayoutOf(string id, Action<Belnozo.World.Features.SettlementLayout> @with = null)
    {
        Belnozo.World.Features.SettlementLayout layout = TableLayout(id, true, 10);
        @with?.Invoke(layout);
        return layout;
    }

    internal static Belnozo.World.Features.SettlementLayout LayoutAt(string id, Action<Belnozo.World.Features.SettlementLayout> @with = null)
    {
        Belnozo.World.Features.SettlementLayout layout = TableLayout(id, true, 10);
        @with?.Invoke(layout);
        return layout;
    }

    internal static int Bits(float v)
    {
        // Raw float bits let checks tell 0f from -0f and compare exact values; 1f gives
        // 1065353216.
        return BitConverter.SingleToInt32Bits(v);
    }

    internal static int BitsOf(float v)
    {
        return BitConverter.SingleToInt32Bits(v);
    }

    private static bool Shuts(string name, System.Reflection.MethodInfo shuts, Type screens)
    {
        // Enum.Parse is case-sensitive and throws for a name the enum does not have.
        return (bool)shuts.Invoke(null, new object[] { Enum.Parse(screens, name) });
    }

    private static Belnozo.World.Homesteads.HomesteadPlan PlanWithRun(int cells, EditRig rig)
    {
        Belnozo.World.Homesteads.HomesteadPlan plan = rig.Plan();
        // Zero cells clear the walls; any other count gives one run starting at (60, 30) with that
        // many cells.
        plan.Walls = cells != 0
            ? new List<Belnozo.World.Homesteads.CellRun> { new Belnozo.World.Homesteads.CellRun(60, 30, cells) }
            : new List<Belnozo.World.Homesteads.CellRun>();
        return plan;
    }

    private static Belnozo.World.Homesteads.HomesteadPlan PlanWithWallRun(int cells, EditRig rig)
    {
        Belnozo.World.Homesteads.HomesteadPlan plan = rig.Plan();
        plan.Walls = cells != 0
            ? new List<Belnozo.World.Homesteads.CellRun> { new Belnozo.World.Homesteads.CellRun(60, 30, cells) }
            : new List<Belnozo.World.Homesteads.CellRun>();
        return plan;
    }

    private static bool ChairsUntouched(EditRig rig, string before)
    {
        // Passes only if the record's JSON is unchanged and exactly two chairs are counted.
        return rig.Record.ToJson() == before && rig.Count("pp_chair") == 2;
    }

    private static bool NothingTaken(EditRig rig, string before, int inBag)
    {
        // Besides the record and chair count, nothing may be owed and no stone may have been
        // handed to the player.
        return rig.Record.ToJson() == before
            && rig.Count("pp_chair") == inBag
            && rig.Host.Keeper.Owed.IsEmpty
            && rig.Host.Player.MaterialCount(Belnozo.Items.ForgeMaterial.Stone) == 0;
    }

    internal static List<Belnozo.World.Homesteads.CellRun> RunsPastCap()
    {
        // Builds one run more than ClaimBook.MaxRuns, each one cell long on row 0; x wraps at 190,
        // so run 191 lands on x 1.
        return Enumerable.Range(0, ClaimBook.MaxRuns + 1)
            .Select(z => new Belnozo.World.Homesteads.CellRun(z % 190, 0, 1))
            .ToList();
    }

    private static void ParityRun((int, int) from, (int, int) to, Belnozo.Items.PoiBlueprint poi)
    {
        // The longer axis sets the step count, so each step moves one cell along it.
        int steps = Math.Max(Math.Abs(to.Item1 - from.Item1), Math.Abs(to.Item2 - from.Item2));
        for (int step = 0; step <= steps; step++)
        {
            // Integer division truncates toward zero, so from (0, 0) to (3, 1) gives (0, 0), (1,
            // 0), (2, 0), (3, 1); equal ends give one cell.
            int x = steps == 0 ? from.Item1 : from.Item1 + (to.Item1 - from.Item1) * step / steps;
            int z = steps == 0 ? from.Item2 : from.Item2 + (to.Item2 - from.Item2) * step / steps;
            // Cells already on the wall list are skipped so overlapping runs add no duplicates.
            if (!poi.Walls.Any(c => c.X == x && c.Z == z))
                poi.Walls.Add(new Belnozo.Items.PoiCell { X = x, Z = z });
        }
    }

    internal static Belnozo.World.Features.RectI PropFootprint(string id, int turn, int x, int z)
    {
        return Belnozo.World.Homesteads.HomesteadPlacement.PropFootprint(ParityOf(id), turn, x, z);
    }

    internal static string BenchPropWords(Belnozo.World.Homesteads.PlacementContext c, int x, int z, int turn = 0)
    {
        return Words(c, Prop("pp_bench", x, z, turn, false));
    }

    internal static bool ClearOfObstacle(int x, int z)
    {
        // Only the cell (4051, -1950) is blocked, which is where Lying(1, kind) puts its obstacle.
        return x != 4051 || z != -1950;
    }

    internal static bool ClearOfNeighbour(int x, int z)
    {
        // Only (4052, -1950) is blocked, the cell Lying(2, kind) would use.
        return x != 4052 || z != -1950;
    }

    private static string ChairWords(int x, int z, Belnozo.World.Homesteads.HomesteadPlan walled, Belnozo.World.Homesteads.PlacementContext c)
    {
        // The plan's props are replaced by a single chair, so earlier props do not affect the
        // result.
        walled.Props = new List<Belnozo.World.Homesteads.PlacedProp> { Prop("pp_chair", x, z, 0, false) };
        return Belnozo.World.Homesteads.HomesteadPlacement.Validate(c, walled)?.Words;
    }

    internal static Belnozo.World.Homesteads.IWildKeepOut RoadKeepOut()
    {
        // A road stroke running along x 4120 from z -2500 to -1500, as wide as
        // RoadFeature.HalfWidth on each side.
        return new Belnozo.World.Homesteads.WildKeepOut(
            Belnozo.World.Homesteads.KeepOutShape.Stroke([new Vector2(4120f, -2500f), new Vector2(4120f, -1500f)], Belnozo.World.Features.RoadFeature.HalfWidth),
            75,
            Belnozo.World.Homesteads.OffenderKind.Road,
            "A ROAD");
    }

    internal static string ChairWordsBeside(int x, params Belnozo.World.Homesteads.IWildKeepOut[] strokes)
    {
        // The chair sits at (x, 50) in an empty record, so only the given strokes can refuse it.
        return Words(EditCtx(EditRec([]), null, null, strokes, null, null, null), Prop("pp_chair", x, 50, 0, false));
    }

    internal static Obstacle[] Lying(int dx, ObstacleKind kind)
    {
        return new[] { new Obstacle(4050 + dx, -1950, kind) };
    }

    internal static string ChairWordsAmong(Obstacle[] lying)
    {
        return Words(EditCtx(EditRec([]), null, lying, null, null, null, null), Prop("pp_chair", 50, 50, 0, false));
    }

    internal static string TakeButton(Dictionary<string, Vector2> seen)
    {
        // Falls back to a readable marker so a failure message still shows something when no TAKE
        // button was seen.
        return seen.Keys.FirstOrDefault(k => k.StartsWith("TAKE ", StringComparison.Ordinal)) ?? "(no TAKE button)";
    }

    internal static float[] FlatHeights(int n)
    {
        return Enumerable.Repeat(100f, n).ToArray();
    }

    internal static string ChairRefusal(Belnozo.World.Homesteads.IWildKeepOut stroke, int gap)
    {
        // Math.Round rounds halves to even, so 4117.5 becomes 4118.
        int west = (int)Math.Round(stroke.Shape.Points[0].X - stroke.Shape.HalfWidth);
        // The chair is set gap cells west of the stroke's west edge, less 4000 and one more; with
        // a first point at 4120 and half width 3, gap 0 puts it at 116.
        return Words(EditCtx(EditRec([]), null, null, [stroke], null, null, null), Prop("pp_chair", west - 4000 - 1 - gap, 50, 0, false));
    }

    private static int ShelvedChairs(IEnumerable<(string, string, int)> shelf)
    {
        // With no chair entry the default tuple gives 0.
        return shelf.FirstOrDefault(e => e.Item1 == "pp_chair").Item3;
    }

    internal static Vector2 RailSlotCentre(int index)
    {
        var (x, y) = GmTools.RailSlot(GmTools.RailX, GmTools.RailY, index);
        // Moves 20 along each axis from the slot position given by RailSlot.
        return new Vector2(x + 20f, y + 20f);
    }

    private static void ClickAt(Vector2 at, HomesteadScreen screen, EditRoom room)
    {
        // Move, down, then up, as a pointer would, followed by one frame of 0.016 seconds so the
        // room reacts to the click.
        screen.OnPointerMove(at);
        screen.OnPointerDown(at);
        screen.OnPointerUp(at);
        room.Frame(null, 0.016f);
    }

    internal static bool Matches(string text, string pattern, string why)
    {
        // Singleline lets . cross newlines, so a pattern can span several lines of text; on no
        // match, the result comes from Say.
        return Regex.IsMatch(text, pattern, RegexOptions.Singleline) || Say($"    {why} (/{pattern}/)");
    }

    private static int SurfaceAt(Belnozo.World.TerrainGenerator world, int cx, int cz, int height)
    {
        // The surface is one above the highest of the column height, the water surface and 92;
        // height 80 with water at 95 gives 96.
        return Math.Max(height, Math.Max(world.WaterSurface(cx, cz), 92)) + 1;
    }

    internal static float StepHeight(int x, int z)
    {
        // Rises one block every four x; x 0 to 3 give 100, x 4 gives 101, and x -1 gives 99
        // because of the floor. z is not used.
        return 100f + MathF.Floor(x / 4f);
    }

    internal static float RippledHeight(int x, int z)
    {
        // Adds 2 on rows where z % 3 is 0; in C# -3 % 3 is 0 but -1 % 3 is -1, so negative rows
        // follow the same pattern.
        return StepHeight(x, z) + (z % 3 == 0 ? 2f : 0f);
    }

    private static void AddFaces(int n, LandScene scene, ref int next, Vector4 fill)
    {
        for (int i = 0; i < n; i++)
        {
            // Each face is a unit quad in the plane x = next, so every face has its own x and next
            // ends one past the last.
            scene.AddQuad(new Vector3(next, 0f, 0f), new Vector3(next, 1f, 0f), new Vector3(next, 1f, 1f), new Vector3(next, 0f, 1f), fill, null);
            next++;
        }
    }

    private static SceneWall AddWallOf(string key, int faces, LandScene scene, ref int next, Vector4 fill)
    {
        int first = scene.Quads.Count;
        AddFaces(faces, scene, ref next, fill);
        // The wall is given the quad index before its faces and the quad count after them.
        return scene.AddWall(key, [(0, 0)], [], 0, 0, first, scene.Quads.Count);
    }

    internal static bool Shows(string text, string pattern, string why)
    {
        return Regex.IsMatch(text, pattern, RegexOptions.Singleline) || Say($"    {why} (/{pattern}/)");
    }

    internal static float SlopeHeight(float x, float z)
    {
        // Flat at 100 up to z 30, then rising one per z until 190 at z 120; z 75 gives 145.
        return 100f + Math.Clamp(z - 30f, 0f, 90f);
    }

    private static Belnozo.World.BlockType GeneratedBlock(int x, int y, int z, Dictionary<(int, int, int), Belnozo.World.Chunk> made, Belnozo.World.TerrainGenerator world)
    {
        // Chunks are 32 blocks on each side; the key is the chunk index on each axis.
        var key = (Belnozo.World.VoxelWorld.FloorDiv(x, 32), Belnozo.World.VoxelWorld.FloorDiv(y, 32), Belnozo.World.VoxelWorld.FloorDiv(z, 32));
        // Each chunk is generated once and cached in made, so later lookups in the same chunk
        // reuse it.
        if (!made.TryGetValue(key, out Belnozo.World.Chunk chunk))
        {
            chunk = new Belnozo.World.Chunk(new Belnozo.World.ChunkPos(key.Item1, key.Item2, key.Item3));
            world.Generate(chunk);
            made[key] = chunk;
        }
        // & 31 gives a local coordinate from 0 to 31 even for negatives (-1 gives 31), which pairs
        // with floor division of -1 into chunk -1.
        return chunk.Get(x & 31, y & 31, z & 31);
    }

    internal static bool IsGroundOrWater(Belnozo.World.BlockType block)
    {
        return block != Belnozo.World.BlockType.Air
            && (Belnozo.World.Blocks.IsSolid(block) || block == Belnozo.World.BlockType.Water);
    }

    internal static bool Reads(string text, string pattern, string why)
    {
        return Regex.IsMatch(text, pattern, RegexOptions.Singleline) || Say($"    {why} (/{pattern}/)");
    }

    internal static bool Holds(string text, string pattern, string why)
    {
        return Regex.IsMatch(text, pattern, RegexOptions.Singleline) || Say($"    {why} (/{pattern}/)");
    }

    internal static Belnozo.World.Features.WorldFeature Box(int x, int z, int w, int d, string name)
    {
        return new BoxFeature(Belnozo.World.Features.RectI.FromSize(x, z, w, d), name);
    }

    private static bool Withheld(int x, int z, int reach, Belnozo.World.Features.FeaturePlanner planner)
    {
        return planner.Withheld(new Belnozo.World.Features.WildPoiSite(x, z, reach));
    }

    private static Belnozo.World.Features.RectI CornerSquare((int, int) corner, int span, Belnozo.World.Features.WildPoiSite site)
    {
        // A corner at or past the site grows the square in the positive direction; otherwise the
        // corner becomes its max. Site X 10, corner x 5, span 4 give x from 2 to 5.
        int minX = corner.Item1 >= site.X ? corner.Item1 : corner.Item1 - span + 1;
        int minZ = corner.Item2 >= site.Z ? corner.Item2 : corner.Item2 - span + 1;
        return new Belnozo.World.Features.RectI(minX, minZ, minX + span - 1, minZ + span - 1);
    }

    internal static Belnozo.World.Features.ColumnShape ShapedColumn(Belnozo.World.Homesteads.HomesteadSquareFeature square, int x, int z, out bool claimed)
    {
        // Fixed starting values make any change made by ShapeColumn easy to spot.
        Belnozo.World.Features.ColumnShape shape = new Belnozo.World.Features.ColumnShape
        {
            Height = 77,
            Surface = Belnozo.World.BlockType.GrassPlains,
            Filler = Belnozo.World.BlockType.Dirt,
            WaterLevel = 3,
            River = true
        };
        // claimed reports whether the square took the column; shape holds whatever ShapeColumn
        // left in it.
        claimed = square.ShapeColumn(x, z, ref shape);
        return shape;
    }

    private static void SwapIsOne(string what, Belnozo.World.Features.StructureFeature other, Belnozo.World.Features.StructureFeature before)
    {
        Belnozo.World.Homesteads.FeatureSwap swap = Belnozo.World.Homesteads.FeatureSwap.Diff([before], [other]);
        // Both throws carry a message saying what was expected and what the swap held instead.
        if (!swap.Changes || swap.Gone.Count != 1 || swap.Came.Count != 1 || swap.Gone[0] != before.Footprint || swap.Came[0] != other.Footprint)
            throw new InvalidOperationException($"{what}: the swap is {swap.Changes}, {swap.Gone.Count} gone, {swap.Came.Count} come");
        if (!swap.Areas.Contains(before.Bounds) || !swap.Areas.Contains(other.Bounds))
            throw new InvalidOperationException(what + ": the changed ground does not hold both bounds");
    }

    internal static Belnozo.World.Features.FarmPlotFeature FarmPlot(IEnumerable<(int, int)> cells)
    {
        return new Belnozo.World.Features.FarmPlotFeature([.. cells], null);
    }

    internal static IEnumerable<(int, int)> Cells(int x0, int z0, int w, int d)
    {
        // Row-major cells: index i gives column i % w and row i / w; a zero width or depth gives
        // no cells.
        return Enumerable.Range(0, w * d).Select(i => (x0 + i % w, z0 + i / w));
    }

    private static Belnozo.World.Homesteads.HomesteadRecord RecordWith(int revision, Belnozo.World.Homesteads.PlacedProp[] props, Belnozo.World.Homesteads.HomesteadRecord record)
    {
        // The copy takes the new revision and the extra props, appended after existing ones.
        Belnozo.World.Homesteads.HomesteadRecord copy = record.Copy();
        copy.Revision = revision;
        copy.Plan.Props.AddRange(props);
        return copy;
    }

    private static HashSet<(int, int)> PropColumns(Belnozo.World.Homesteads.PlacedProp p, Belnozo.World.Homesteads.HomesteadRecord record)
    {
        // The prop is moved by the founder position, and Rotation & 3 keeps it in 0 to 3 (5
        // becomes 1).
        return ColumnsOf([Belnozo.World.Features.VillagePropFeature.ReachOf(new Belnozo.World.Features.VillagePropFeature.Placed(p.Asset, record.FounderX + p.X, record.FounderZ + p.Z, p.Rotation & 3))], 32);
    }

    private static bool LayerUnchanged(Belnozo.World.Homesteads.HomesteadRecord r, Belnozo.World.Homesteads.HomesteadRecord record, Belnozo.World.TerrainGenerator g)
    {
        // True when planning from r gives the same features as the layer already stored under the
        // record's key.
        return !Belnozo.World.Homesteads.FeatureSwap.Diff(
            g.Features.Layer(record.LayerKey),
            Belnozo.World.Homesteads.HomesteadPlanner.Plan(r, g, Belnozo.World.Homesteads.ShippedPlans.Instance, false)).Changes;
    }

    internal static bool Covers(IReadOnlyList<Belnozo.World.Features.RectI> rects, Belnozo.World.Features.RectI footprint)
    {
        // One rectangle must hold the whole footprint on its own, bounds inclusive; several
        // rectangles that only cover it together do not count.
        return rects.Any(r => r.MinX <= footprint.MinX && r.MaxX >= footprint.MaxX && r.MinZ <= footprint.MinZ && r.MaxZ >= footprint.MaxZ);
    }

    internal static bool IsTrunk(Belnozo.World.BlockType b)
    {
        return b == Belnozo.World.BlockType.Wood
            || b == Belnozo.World.BlockType.PineWood
            || b == Belnozo.World.BlockType.BarkOak;
    }

    private static bool TrunkNear(Belnozo.World.VoxelWorld w, int x, int z, int ground)
    {
        // Looks at six blocks, from one below the ground to four above it.
        for (int y = ground - 1; y <= ground + 4; y++)
        {
            if (IsTrunk(w.GetBlock(x, y, z)))
                return true;
        }
        return false;
    }

    internal static bool Near(float a, float b)
    {
        // Absolute tolerance of 0.001, strictly less; any NaN gives false.
        return MathF.Abs(a - b) < 0.001f;
    }

    private static Vector2 RoomAt(int x, int z, EditRoom room, int fx, int fz)
    {
        // Turns founder-relative coordinates into room coordinates at height 0.
        return room.At(fx + x, fz + z, 0f);
    }
}
