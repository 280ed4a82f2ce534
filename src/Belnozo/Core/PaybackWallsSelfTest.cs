/*
 * Runs the console self-test for the invisible walls laid round PAYBACK's camp and returns how
 * many checks failed. Run hands each named check to Check as a lambda, and a failing check prints
 * its reasons through Say, which returns false. Most checks take a cached Camp, lay or lift its
 * single shared StoryWalls over a Field world, and step Players and Mobs through that world at
 * sixty frames a second. Several F and G checks instead read source files and pin exact lines with
 * Pins. Camp.At lifts the walls and any filled stone before it hands a camp out, so a check that
 * flips GateClosed or fills ground does not leak into the next one.
 */
using System.Numerics;
using Belnozo.Core.Intro;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.World;
using Belnozo.World.Features;
using LiteNetLib.Utils;

namespace Belnozo.Core;

/// <summary>
/// The invisible walls of PAYBACK's camp: laid from the camp's own palisade, they hold the
/// captain, the creatures and a party's members in with the gate shut, let them through the
/// gateway while it is open, reset cleanly, and are wired into the game and the server the
/// way these checks pin (source text).
/// </summary>
public static partial class PaybackWallsSelfTest
{
    /// <summary>
    /// The fixed frame step used by every stepping loop here, so frame counts read as sixtieths of
    /// a second: 600 frames are ten seconds, 1500 are twenty-five and 2400 are forty.
    /// </summary>
    private const float Dt = 1f / 60f;

    /// <summary>
    /// These fields are filled on first use and kept for the whole process. Every check and every
    /// Camp therefore shares one loaded POI library, one pair of mob kinds and one terrain
    /// generator.
    /// </summary>
    private static PoiDatabase? _pois;
    private static MobKind? _bandit, _chief;
    private static TerrainGenerator? _terrain;

    /// <summary>
    /// Loads the POI library from Paths.Pois on the first call and returns that same instance on
    /// every later call. Camp's constructor looks up Blackstake Hold in it.
    /// </summary>
    private static PoiDatabase Pois()
    {
        if (_pois is null)
        {
            var pois = new PoiDatabase(Paths.Pois);
            pois.Load();
            _pois = pois;
        }
        return _pois;
    }

    /// <summary>
    /// Builds the bandit kind from the mob library's "bandit" blueprint once and derives the chief
    /// from it with PersonSized and a factor of 2. Both are cached together and rebuilt only if
    /// either is still null. A library with no bandit throws, and Check reports that as a failure.
    /// </summary>
    private static (MobKind Bandit, MobKind Chief) Kinds()
    {
        if (_bandit is null || _chief is null)
        {
            var mobs = new MobDatabase(Paths.Mobs);
            mobs.Load();
            _bandit = MobKind.FromBlueprint(mobs.Find("bandit")
                ?? throw new InvalidOperationException("no bandit in the mob library"));
            _chief = MobKind.PersonSized(_bandit, 2f);
        }
        return (_bandit, _chief);
    }

    /// <summary>
    /// Runs every check in order. Each adds 0 on a pass or 1 on a failure, and the total is printed
    /// as a summary line and returned.
    /// </summary>
    public static int Run()
    {
        // Found by climbing to the solution file. The source-pinning checks and the server scan
        // all read their files relative to it.
        var root = SourceRoot();
        var failures = 0;

        // Joins the root with the path parts and turns CRLF into LF, so snippets pinned with LF
        // line breaks match however the files were checked out.
        string ReadText(params string[] parts)
            => File.ReadAllText(Path.Combine([root, .. parts])).Replace("\r\n", "\n");

        // Thin static wrapper over RingCells. Along with Gap it feeds the hand-drawn rings of the
        // rule-of-the-line check.
        static List<(int X, int Z)> Ring(double radius, params (double From, double To)[] open) => RingCells(radius, open);

        // Degrees spanned by a gap of the given voxels on a radius-40 ring. Gap(2) is 2/40 × 180/π
        // ≈ 2.86°, Gap(9) ≈ 12.89° and Gap(45) ≈ 64.46°; these spans are left out of the sampled
        // circle.
        static double Gap(double voxels) => GapDegrees(40, voxels);

        // A. THE WALLS ARE LAID on the camp as it stands: from its palisade, a gateway in the
        // fence, and sealed the whole height of the walls at a site anywhere in the world.
        failures += Check("A. the walls as the shipped Blackstake Hold has them: built from its palisade with a gateway in it; sealed with the gate shut (a cell-by-cell flood from the middle, diagonals too, never leaves) and open with it open; from under the ground to far over the logs AND the watchtowers; following the palisade's own line inside the ring; at a site on either side of the origin, and built the same twice",
            () =>
            {
                // Three sites: both coordinates positive, both negative, and mixed. The walls are
                // thus checked as laid about the site on either side of the origin. Each site's
                // Camp is built once and then cached.
                foreach (var (siteX, siteZ) in new[] { (3000, 3000), (-3000, -3000), (-4459, -535) })
                {
                    var camp = Camp.At(siteX, siteZ);
                    var walls = camp.Walls;
                    var w = walls.Walls;

                    // Its gateway - where the road meets the fence.
                    if (walls.GateCells.Count is < 6 or > 12)
                        return Say($"    ({siteX}, {siteZ}) the gateway is {walls.GateCells.Count} cells - the shipped camp's is eight");
                    // A straight run means every cell shares one Z or every cell shares one X.
                    // Eight cells at Z = 5 with X from 10 to 17 have one distinct Z, so the
                    // smaller count is 1 and the run passes. An L-shaped run has at least two
                    // distinct values on each axis and fails.
                    if (Math.Min(walls.GateCells.Select(c => c.Z).Distinct().Count(),
                                 walls.GateCells.Select(c => c.X).Distinct().Count()) != 1)
                        return Say($"    ({siteX}, {siteZ}) the gateway is not one straight run of cells");

                    // Its height - under the ground up to over the logs AND the watchtowers.
                    if (w.MinY != Camp.GroundY - 8)
                        return Say($"    ({siteX}, {siteZ}) the wall starts at y {w.MinY}, not 8 under the ground");
                    // logsTop is the highest block Y in the hold's blueprint, counted from GroundY
                    // + 1, which is where Field stacks blueprint blocks. towersTop is the tallest
                    // building's structure height, or 0 when a structure is not found. With
                    // GroundY 80 and a top log at Y 6, the wall must reach at least y 103.
                    var logsTop = camp.Hold.Blocks.Max(c => c.Y);
                    var towersTop = camp.Hold.Buildings.Max(b => StructureLibrary.Find(b.Structure)?.SizeY ?? 0);
                    var over = w.MaxY - (Camp.GroundY + 1 + logsTop);
                    if (over < 16 || w.MaxY < Camp.GroundY + 1 + towersTop + 16)
                        return Say($"    ({siteX}, {siteZ}) the wall tops out {over} voxels over the logs, {w.MaxY - (Camp.GroundY + 1 + towersTop)} over the tallest building ({towersTop})");

                    // Sealed with the gate shut, open with it open.
                    var (minX, maxX, minZ, maxZ) = Bounds(camp);
                    // Middle is a Vector2 whose Y holds the world Z. Flooring it gives the cell
                    // the flood starts from.
                    var middleX = (int)MathF.Floor(walls.Middle.X);
                    var middleZ = (int)MathF.Floor(walls.Middle.Y);
                    // GateClosed lives on the one StoryWalls the cached camp shares, so it is set
                    // explicitly before each flood. Later checks rely on Camp.At or Lay to put it
                    // back.
                    w.GateClosed = true;
                    // The flood also moves diagonally, so two wall cells that touch only at a
                    // corner count as a hole. With the gate shut the flood must stay inside the
                    // box and reach exactly the walls' own InteriorColumns.
                    var (shut, leaks) = Flood(middleX, middleZ, w, minX, maxX, minZ, maxZ, true);
                    if (leaks)
                        return Say($"    ({siteX}, {siteZ}) with the gate shut a body at the camp's middle can walk out of the walls");
                    if (shut != walls.InteriorColumns)
                        return Say($"    ({siteX}, {siteZ}) the walls' own inside is {walls.InteriorColumns} columns, an independent flood finds {shut}");
                    // The box corner lies thirty voxels past the outermost log on both axes (see
                    // Bounds), so it must read as outside.
                    if (!walls.Inside(middleX, middleZ) || walls.Inside(minX, minZ))
                        return Say($"    ({siteX}, {siteZ}) the middle is not inside the walls, or a far corner is");
                    w.GateClosed = false;
                    // With the gate open, the same flood must reach the box edge through the
                    // gateway. The gate is left open afterwards.
                    if (!Flood(middleX, middleZ, w, minX, maxX, minZ, maxZ, true).Leaks)
                        return Say($"    ({siteX}, {siteZ}) with the gate open the camp cannot be left (nor entered)");

                    // Every wall column stands near a log, and every log has a wall beside it.
                    var columns = Columns(camp, w);
                    // A wall column counts as near a log within a squared distance of 16. An
                    // offset of (3, 2) gives 13 and passes; (3, 3) gives 18 and fails.
                    foreach (var (x, z) in columns)
                        if (!camp.Logs.Any(l => (l.X - x) * (l.X - x) + (l.Z - z) * (l.Z - z) <= 16))
                            return Say($"    ({siteX}, {siteZ}) a wall column at ({x - siteX}, {z - siteZ}) stands more than four voxels from any log");
                    // Near looks within a square of half-width 1, so each log's own column or one
                    // of its eight neighbours must be covered.
                    foreach (var (lx, lz) in camp.Logs)
                        if (!Near(columns, lx, lz, 1))
                            return Say($"    ({siteX}, {siteZ}) the log at ({lx - siteX}, {lz - siteZ}) has no wall within a voxel");

                    // ... and stays inside the ring: every wall column and gateway cell lies at
                    // least ten metres short of the ring's radius.
                    var ring = camp.Ring;
                    // Measures from the ring's centre to the centre of every wall and gateway
                    // cell, takes the largest distance and halves it to compare with ring.Radius,
                    // which the message reports in metres. The walls must stop ten of those units
                    // short of the radius.
                    var reach = columns.Concat(walls.GateCells).Max(c => MathF.Sqrt((c.X + 0.5f - ring.X) * (c.X + 0.5f - ring.X)
                                                                                 + (c.Z + 0.5f - ring.Z) * (c.Z + 0.5f - ring.Z))) / 2f;
                    if (reach > ring.Radius - 10)
                        return Say($"    ({siteX}, {siteZ}) the walls reach {reach:F1} m from the ring's middle, the ring is {ring.Radius:F1} m - too near its mark");

                    // And built a second time they are the same.
                    var again = PaybackWalls.For(camp.Feature);
                    if (again is null || !again.GateCells.SequenceEqual(walls.GateCells)
                        || again.InteriorColumns != walls.InteriorColumns || again.Walls.MaxY != w.MaxY)
                        return Say($"    ({siteX}, {siteZ}) the walls built a second time are not the same");
                }

                // What a laid wall reads as: Clip - solid, undrawn and clear.
                if (!Blocks.IsSolid(BlockType.Clip) || Blocks.Draws(BlockType.Clip) || Blocks.IsOpaque(BlockType.Clip))
                    return Say("    Clip is not solid, undrawn and clear");
                return true;
            });

        // A. THE RULE OF THE LINE - what makes a ring of fence a camp with walls at all.
        failures += Check("A. the rule of the line, on rings drawn for the purpose: a stretch of the fence longer than four voxels is the gateway and a shorter one a gap in the logs the wall bridges; a camp with no gateway is given NO walls (the captain could never come in), nor one with too little fence, one with a side missing, or a line that does not close; the ground inside is read off the wall",
            () =>
            {
                // A radius-40 ring with no open span: the fence closes all the way round and has
                // no gateway.
                var round = Ring(40, Array.Empty<(double From, double To)>());

                // A camp whose fence has no gate in it is given no walls at all - a captain
                // outside it could never come in.
                if (PaybackWalls.Build(round, 0, 0, 80, 5) is not null)
                    return Say("    a closed ring (no gateway) was given walls - a captain outside it could never come in");

                // A two-voxel gap in the logs is no gateway.
                if (PaybackWalls.Build(Ring(40, (10, 10 + Gap(2))), 0, 0, 80, 5) is not null)
                    return Say("    a ring with a two-voxel gap in its logs and no gateway was given walls");

                // Too little fence to lock anything in.
                if (PaybackWalls.Build(round.Take(7), 0, 0, 80, 5) is not null)
                    return Say("    seven cells of fence were given walls");
                if (PaybackWalls.Build(Array.Empty<(int X, int Z)>(), 0, 0, 80, 5) is not null)
                    return Say("    no fence at all was given walls");

                // A forty-five voxel side missing is no gate either.
                if (PaybackWalls.Build(Ring(40, (100, 100 + Gap(45))), 0, 0, 80, 5) is not null)
                    return Say("    a ring with a forty-five voxel side missing was given walls - that is no gate");

                // A nine-voxel gap in the logs IS a gateway.
                var wide = PaybackWalls.Build(Ring(40, (10, 10 + Gap(2)), (100, 100 + Gap(9))), 7, -9, 80, 5);
                // This ring has two gaps: a 2-voxel one starting at 10° and a 9-voxel one at 100°,
                // and it is laid at site (7, -9). The wider gap must become six to ten gateway
                // cells.
                if (wide is null)
                    return Say("    a ring with a nine-voxel gateway and a two-voxel gap was given no walls");
                if (wide.GateCells.Count is < 6 or > 10)
                    return Say($"    the nine-voxel gap made {wide.GateCells.Count} cells of gateway");

                // The two-voxel gap is bridged with the gate shut, and the gateway opens.
                var (minX, maxX, minZ, maxZ) = (-43, 57, -59, 41);
                // The box is the site (7, -9) plus or minus 50 voxels on each axis: X from -43 to
                // 57 and Z from -59 to 41, ten voxels clear of the radius-40 ring. A shut flood
                // from the site staying in shows that the 2-voxel gap is bridged.
                wide.Walls.GateClosed = true;
                if (Flood(7, -9, wide.Walls, minX, maxX, minZ, maxZ, true).Leaks)
                    return Say("    the two-voxel gap was left open with the gate shut");
                wide.Walls.GateClosed = false;
                if (!Flood(7, -9, wide.Walls, minX, maxX, minZ, maxZ, true).Leaks)
                    return Say("    the gateway does not open");

                // The closure itself, drawn by hand.
                var square = new List<(int X, int Z)>();
                // Lays the four sides of a 21 by 21 square, 0 to 20 on each axis. Distinct drops
                // the four corners that were added twice, leaving 80 cells. The inside, 1 to 19 on
                // each axis, is 19 × 19 = 361 cells.
                for (var i = 0; i <= 20; i++) square.AddRange(new (int X, int Z)[] { (i, 0), (i, 20), (0, i), (20, i) });
                square = square.Distinct().ToList();
                var inner = PaybackWalls.Enclosed(square, 10, 10);
                if (inner is null || inner.Count != 361) return Say("    a closed square of fence does not keep its nineteen by nineteen cells in");
                // Taking (20, 10) out of the east side opens the square, so Enclosed must answer
                // null.
                square.Remove((20, 10));
                if (PaybackWalls.Enclosed(square, 10, 10) is not null) return Say("    a square with a cell missing kept the middle in");

                // The same ring at another site is the same walls over there.
                var moved = PaybackWalls.Build(Ring(40, (100, 100 + Gap(9))), 1000, -2000, 80, 5);
                // The same ring is built at two sites. The moved walls must match in size and be
                // centred on (1000, -2000); a point 60 voxels east of that lies past the radius-40
                // ring and must read as outside.
                var here = PaybackWalls.Build(Ring(40, (100, 100 + Gap(9))), 0, 0, 80, 5);
                if (moved is null || here is null || moved.InteriorColumns != here.InteriorColumns
                    || moved.GateCells.Count != here.GateCells.Count)
                    return Say("    the same ring at another site is other walls");
                if (!moved.Inside(1000f, -2000f) || moved.Inside(1060f, -2000f))
                    return Say("    a site's walls are not about the site");
                return true;
            });

        // A. WHAT A LAID WALL READS AS: StoryWalls.Read is the one rule, and VoxelWorld.GetBlock
        // applies it over the world's own blocks.
        failures += Check("A. what a laid wall reads as: StoryWalls.Read turns an air cell of a covered column inside its height into Clip and leaves every solid block, every cell over or under the wall, every other column, and a world with no walls exactly as they were; the gateway's columns read Clip only once the gate is shut; and VoxelWorld.GetBlock is that rule over the world's own blocks - nothing written to a chunk, an override or an edit",
            () =>
            {
                // Uses a wall column with no log on it, so the world's own block there is air and
                // any Clip must come from the walls.
                var camp = Camp.At(3000, 3000);
                var walls = camp.Walls.Walls;
                var column = Columns(camp, walls).First(c => !camp.Logs.Contains(c));
                // Takes the gateway's middle cell by index and a height halfway between MinY and
                // MaxY.
                var gate = camp.Walls.GateCells[camp.Walls.GateCells.Count / 2];
                var middle = (walls.MinY + walls.MaxY) / 2;

                walls.GateClosed = false;
                // The reads trace Read's rule. Air inside a covered column, from MinY to MaxY
                // inclusive, becomes Clip. A solid block passed in, a cell above MaxY or below
                // MinY, or an uncovered column comes back unchanged. Null walls return the block
                // as given.
                if (StoryWalls.Read(walls, BlockType.Air, column.X, middle, column.Z) != BlockType.Clip)
                    return Say("    an air cell of a wall column does not read as Clip");
                if (StoryWalls.Read(walls, BlockType.Stone, column.X, middle, column.Z) != BlockType.Stone)
                    return Say("    a solid block under the wall reads as something else");
                if (StoryWalls.Read(walls, BlockType.Air, column.X, walls.MaxY + 1, column.Z) != BlockType.Air
                    || StoryWalls.Read(walls, BlockType.Air, column.X, walls.MinY - 1, column.Z) != BlockType.Air)
                    return Say("    a cell over or under the wall reads as Clip");
                if (StoryWalls.Read(walls, BlockType.Air, column.X, walls.MaxY, column.Z) != BlockType.Clip
                    || StoryWalls.Read(walls, BlockType.Air, column.X, walls.MinY, column.Z) != BlockType.Clip)
                    return Say("    the wall's own top or bottom cell is not Clip");
                if (StoryWalls.Read(walls, BlockType.Air, column.X + 500, middle, column.Z + 500) != BlockType.Air)
                    return Say("    a column far from the wall reads as Clip");
                if (StoryWalls.Read(null, BlockType.Air, column.X, middle, column.Z) != BlockType.Air
                    || StoryWalls.Read(null, BlockType.Cobble, column.X, middle, column.Z) != BlockType.Cobble)
                    return Say("    a world with no walls reads other than its own blocks");

                // The gateway: open until the gate shuts.
                if (StoryWalls.Read(walls, BlockType.Air, gate.X, middle, gate.Z) != BlockType.Air)
                    return Say("    the open gateway reads as Clip");
                // Gateway cells are covered only while GateClosed is set, so the same read flips
                // from Air to Clip as the flag changes. The flag is put back to open afterwards.
                walls.GateClosed = true;
                if (StoryWalls.Read(walls, BlockType.Air, gate.X, middle, gate.Z) != BlockType.Clip)
                    return Say("    the shut gateway does not read as Clip");
                walls.GateClosed = false;

                // The world's own read: VoxelWorld.GetBlock.
                var world = new VoxelWorld(null!, 3);
                // A bare VoxelWorld with no generator reads air where nothing is loaded, so
                // anything else must come from the walls. The two callbacks and the override count
                // catch any write that laying walls might make.
                var edits = 0;
                world.OnBlockSet = (_, _, _, _) => edits++;
                world.OnEdited = (_, _) => edits++;
                var overrides = world.Overrides.Count;
                if (world.Walls is not null) return Say("    a new world has walls");
                if (world.GetBlock(column.X, middle, column.Z) != BlockType.Air)
                    return Say("    a world with no walls reads other than air where nothing is");
                world.Walls = walls;
                if (world.GetBlock(column.X, middle, column.Z) != BlockType.Clip)
                    return Say("    VoxelWorld.GetBlock does not read a covered column as Clip");
                if (world.GetBlock(column.X, walls.MaxY + 1, column.Z) != BlockType.Air
                    || world.GetBlock(column.X + 40, middle, column.Z) != BlockType.Air)
                    return Say("    VoxelWorld.GetBlock lays the wall over more than its columns");
                walls.GateClosed = true;
                if (world.GetBlock(gate.X, middle, gate.Z) != BlockType.Clip)
                    return Say("    VoxelWorld.GetBlock: the shut gate is not a wall");
                walls.GateClosed = false;
                if (world.GetBlock(gate.X, middle, gate.Z) != BlockType.Air)
                    return Say("    VoxelWorld.GetBlock: the open gate is a wall");
                // Reads every seventh level of the column, so any write from the read path would
                // show in the edit counter before the walls come down.
                for (var y = walls.MinY; y <= walls.MaxY; y += 7)
                    world.GetBlock(column.X, y, column.Z);
                world.Walls = null;
                if (world.GetBlock(column.X, middle, column.Z) != BlockType.Air)
                    return Say("    a world with its walls taken down still reads Clip");
                // && binds tighter than ||, so this passes only when the edit count is zero and
                // the override count is unchanged. Otherwise Say prints both counts and yields
                // false.
                return edits == 0 && world.Overrides.Count == overrides
                    || Say($"    laying and lifting the walls wrote {edits} edits and {world.Overrides.Count - overrides} overrides");
            });

        // B. THE WALLS HOLD the captain, however the captain is moved.
        failures += Check("B. the captain cannot pass the wall however they come: thrown by the chief's shriek (the shipped level-2 knock and lift, and three times it) or lobbed up and over it, from six, twelve and twenty-four voxels in and every side - walking, sprinting and jumping at it from every side - never outside the camp with the gate shut; the very same throws over the bare palisade DO clear it (the wall is what stops them, not the logs)",
            () =>
            {
                var camp = Camp.At(3000, 3000);
                // The level-2 shriek's knock and lift come from the live combat tuning in metres
                // per second and are converted to voxels. The two lobs are given in voxels
                // directly.
                var combat = CombatTuning.Current;
                var knock = Belnozo.World.WorldScale.ToVoxels(combat.ShriekLevel2KnockMetresPerSecond);
                var lift = Belnozo.World.WorldScale.ToVoxels(combat.ShriekLevel2LiftMetresPerSecond);
                var impulses = new[]
                {
                    ("the level-2 shriek", knock, lift),
                    ("three times the shriek", knock * 3, lift * 3),
                    ("a lob", 24f, 30f),
                    ("a high lob", 20f, 60f),
                };

                var escapes = 0;
                var overBare = 0;
                // Four impulses times three depths times 24 headings make 288 throws. Each throw
                // is flown once with the walls laid and once with none, from the same start.
                foreach (var (name, horizontal, upward) in impulses)
                    foreach (var voxelsIn in new[] { 6f, 12f, 24f })
                        for (var s = 0; s < 24; s++)
                        {
                            var heading = s * MathF.Tau / 24f;
                            var from = camp.StartInside(heading, voxelsIn);
                            // Launch closes over this heading, so each throw goes straight out
                            // along the ray its start was placed on.
                            void Launch(Player p) => p.Hurl(new Vector3(MathF.Cos(heading) * horizontal, upward, MathF.Sin(heading) * horizontal));

                            // Incremented once per throw before it flies, so by the end it holds
                            // the number of throws, not the number of escapes.
                            escapes++;
                            camp.Lay(laid: true);
                            if (Escapes(camp, from, Launch, out var where))
                                return Say($"    thrown by {name} at the wall from {voxelsIn} voxels in at {heading * 180 / MathF.PI:F0} degrees the captain was outside the camp at ({where.X - camp.SiteX:F0}, {where.Z - camp.SiteZ:F0})");

                            camp.Lay(laid: false);
                            if (Escapes(camp, from, Launch, out _)) overBare++;
                        }
                Console.WriteLine($"    {escapes} throws from inside: none got out with the wall up, {overBare} got over the bare palisade");
                // With 288 throws, at least 288 / 5 = 57 must get over the bare palisade. Fewer
                // would mean the logs, not the walls, are stopping them.
                if (overBare < escapes / 5)
                    return Say($"    over the bare palisade only {overBare} of {escapes} throws got out - the throws are not testing the wall (the logs stop them)");

                // ... and on foot: walking, sprinting and jumping at it from every side.
                camp.Lay(laid: true);
                // Twenty-four headings at ten seconds (600 frames) each, sprinting straight at the
                // wall and jumping for three frames of every 45.
                for (var s = 0; s < 24; s++)
                {
                    var heading = s * MathF.Tau / 24f;
                    var captain = new Player();
                    captain.TeleportTo(camp.StartInside(heading, 12f));
                    var toward = new Vector3(MathF.Cos(heading), 0, MathF.Sin(heading));
                    for (var f = 0; f < 600; f++)
                    {
                        captain.Update(camp.World, Dt, toward, f % 45 < 3, true);
                        // StrayOf answering anything other than Stray.None is how these checks
                        // tell that a body is outside the camp. Escapes and Leaps use the same
                        // test.
                        if (camp.Walls.StrayOf(captain.Position.X, captain.Position.Z, true, null) != Stray.None)
                            return Say($"    the captain walked out at {heading * 180 / MathF.PI:F0} degrees after {f} frames");
                    }
                }
                camp.Lay(laid: false);
                return true;
            });

        // B. A CREATURE CANNOT PASS THE WALL either - leaping at it from every side, or hunting
        // a captain who stands beyond it. Over the bare palisade the very same leaps DO clear it.
        failures += Check("B. a creature cannot pass the wall however it is moved: a bandit and the chief (twice a bandit: 2.4 voxels across, 7.2 tall) leaping and super leaping at it from every side, and bandits hunting a captain who stands on the far side of the line - never outside with the gate shut; over the bare palisade the same leaps DO clear it, and the same hunter DOES go out through the gateway to the captain",
            () =>
            {
                var camp = Camp.At(3000, 3000);
                var (bandit, chief) = Kinds();

                var leaps = 0;
                var overBare = 0;
                // Two kinds times 24 headings times a plain and a super leap make 96 leaps, so at
                // least 48 must clear the bare palisade. Each leap starts fourteen voxels in and
                // aims at a spot thirty-six voxels past the wall.
                foreach (var kind in new[] { bandit, chief })
                    for (var s = 0; s < 24; s++)
                    {
                        var heading = s * MathF.Tau / 24f;
                        var from = camp.StartInside(heading, 14f);
                        var spot = camp.Beyond(heading, 36f);
                        foreach (var super in new[] { false, true })
                        {
                            leaps++;
                            camp.Lay(laid: true);
                            if (Leaps(camp, kind, from, spot, super, out var where))
                                return Say($"    a creature of {kind.Width:F1} x {kind.Height:F1} {(super ? "super leapt" : "leapt")} over the wall at {heading * 180 / MathF.PI:F0} degrees and was outside at ({where.X - camp.SiteX:F0}, {where.Z - camp.SiteZ:F0})");

                            camp.Lay(laid: false);
                            if (Leaps(camp, kind, from, spot, super, out _)) overBare++;
                        }
                    }
                Console.WriteLine($"    {leaps} leaps from inside: none got out with the wall up, {overBare} cleared the bare palisade");
                if (overBare < leaps / 2)
                    return Say($"    over the bare palisade only {overBare} of {leaps} leaps got out - the leaps are not testing the wall");

                // The chase: the captain hunted by bandits across the line, on three sides of
                // the camp; the hunters may come as close as they like.
                foreach (var offset in new[] { 0f, MathF.PI / 2, -MathF.PI / 2 })
                {
                    // Three headings: straight through the gate and a quarter turn to either side,
                    // so two of the chases put the pack against the wall away from the gateway.
                    // The captain stands ten voxels outside.
                    var heading = camp.GateHeading + offset;
                    var captain = new Player();
                    captain.TeleportTo(camp.Beyond(heading, 10f));
                    var pack = new List<Mob>();
                    // Four hunting bandits spread 0.12 radians apart about the heading, at 8, 11,
                    // 14 and 17 voxels in. Each is seeded, 40 to 43, so the chase repeats from run
                    // to run.
                    for (var i = 0; i < 4; i++)
                    {
                        var raider = new Mob(bandit, camp.StartInside(heading + (i - 1.5f) * 0.12f, 8f + i * 3f), 1,
                            new Random(40 + i)) { Hunts = true };
                        raider.Alert();
                        pack.Add(raider);
                    }
                    camp.Lay(laid: true);
                    var closest = float.MaxValue;
                    // Twenty-five seconds of chase. Every raider is tested each frame and the
                    // closest approach is kept; it must come within 16 voxels to show the pack
                    // actually pressed against the line.
                    for (var f = 0; f < 1500; f++)
                        foreach (var raider in pack)
                        {
                            raider.Update(camp.World, Dt, captain, true);
                            closest = MathF.Min(closest, new Vector2(raider.Feet.X - captain.Position.X, raider.Feet.Z - captain.Position.Z).Length());
                            if (camp.Walls.StrayOf(raider.Feet.X, raider.Feet.Z, true, null) != Stray.None)
                                return Say($"    a bandit hunting the captain across the line (turn {offset:F1}) got out at frame {f}, ({raider.Feet.X - camp.SiteX:F0}, {raider.Feet.Z - camp.SiteZ:F0})");
                        }
                    // Hunters that never came to the wall would say nothing about the wall.
                    if (closest > 16f)
                        return Say($"    the hunters never came to the wall (closest {closest:F0} voxels from the captain, who stands ten voxels past it) - they are not trying to pass it");
                }

                // ... and with no walls laid, the same hunter does go out through the gateway
                // to the captain outside.
                var escape = new Player();
                // A control run: the same kind of hunter, with no walls and the captain outside
                // the gateway, must get out within 1500 frames. Otherwise the chase would not be
                // testing the wall.
                escape.TeleportTo(camp.Beyond(camp.GateHeading, 10f));
                var hound = new Mob(bandit, camp.StartInside(camp.GateHeading, 8f), 1, new Random(41)) { Hunts = true };
                hound.Alert();
                camp.Lay(laid: false);
                var gotOut = false;
                for (var f = 0; f < 1500 && !gotOut; f++)
                {
                    hound.Update(camp.World, Dt, escape, true);
                    gotOut = camp.Walls.StrayOf(hound.Feet.X, hound.Feet.Z, true, null) != Stray.None;
                }
                if (!gotOut)
                    return Say("    over the bare palisade a bandit hunting the captain outside never went out through the gateway - the chase is not testing the wall");

                return true;
            });

        // C. THE GATE: open, a way in; shut, a wall; and it shuts only when the captain is
        // inside with the gateway clear.
        failures += Check("C. the gate: open, a body walks in from outside (the captain, and a creature of the chief's size); shut, it is a wall - the captain who has come in cannot walk out, and the captain outside cannot walk in; PaybackWalls.ShouldShut says shut only when the captain is inside, three metres from the gateway, and nobody stands within a metre and a half of it",
            () =>
            {
                var camp = Camp.At(3000, 3000);
                var walls = camp.Walls;
                var (_, chief) = Kinds();

                // OPEN: in from outside.
                camp.Lay(laid: false);
                var captain = new Player();
                captain.TeleportTo(camp.Beyond(camp.GateHeading, 30f));
                if (!WalkIn(camp, captain)) return Say($"    with the gate open the captain could not walk in from outside (stopped at ({captain.Position.X - camp.SiteX:F0}, {captain.Position.Z - camp.SiteZ:F0}))");

                // ... and a creature of the chief's size too.
                var raider = new Mob(chief, camp.Beyond(camp.GateHeading, 20f), 1, new Random(5)) { Scripted = true };
                // The chief-sized body is scripted along three waypoints: six voxels outside the
                // gateway, the gateway's middle cell, then the camp's middle. It moves on to the
                // next waypoint within 1.5 m flat. The loop ends once it is inside on the last
                // leg, or after forty seconds.
                var route = new[] { camp.Beyond(camp.GateHeading, 6f), camp.GateMiddle, camp.MiddleAt };
                var leg = 0;
                for (var f = 0; f < 2400 && (!walls.Inside(raider.Feet.X, raider.Feet.Z) || leg != route.Length - 1); f++)
                {
                    if (leg < route.Length - 1 && WolfPack.FlatMetres(raider.Feet, route[leg]) < 1.5f) leg++;
                    raider.Stalk(camp.World, route[leg], WorldScale.ToVoxels(3.4f), Dt);
                    raider.Update(camp.World, Dt, captain, true);
                }
                if (!walls.Inside(raider.Feet.X, raider.Feet.Z))
                    return Say($"    the chief's size could not come in through the open gate (stopped at ({raider.Feet.X - camp.SiteX:F0}, {raider.Feet.Z - camp.SiteZ:F0}))");

                // SHUT: the captain inside cannot walk out ...
                camp.Lay(laid: true);
                // Eight seconds of the captain pressing at the shut gateway and jumping three
                // frames in every fifty. Being outside at any moment fails the check.
                for (var f = 0; f < 480; f++)
                {
                    captain.Update(camp.World, Dt, camp.WalkTo(captain.Position, camp.GateMiddle), f % 50 < 3, true);
                    if (!walls.Inside(captain.Position.X, captain.Position.Z))
                        return Say("    the captain walked out through the shut gate");
                }
                // ... and the captain outside cannot walk in.
                var outside = new Player();
                outside.TeleportTo(camp.Beyond(camp.GateHeading, 30f));
                if (WalkIn(camp, outside)) return Say("    the captain outside walked in through the shut gate");

                // WHEN IT SHUTS: a spot the given metres in from the gateway's middle cell,
                // and across it.
                var gate = walls.GateCells[walls.GateCells.Count / 2];
                // Builds a spot measured from the centre of the gateway's middle cell. The across
                // offset is laid along X and the inward offset along Z, signed by InwardZ, with
                // metres turned into voxels. A negative inward value lies outside.
                Vector2 At(float metresIn, float acrossMetres = 0f)
                    => new(gate.X + 0.5f + WorldScale.ToVoxels(acrossMetres),
                           gate.Z + 0.5f + camp.InwardZ * WorldScale.ToVoxels(metresIn));

                // ShouldShut takes the captain's X and Z and the other bodies' spots, and these
                // cases trace its rule. A captain 4 m in with the only other body 40 m in shuts
                // the gate. A captain 2.8 m in, 4 m out, or in the gateway does not. Anyone 1.4 m
                // from the gateway on either side holds it open, while everyone at 1.7 m lets it
                // shut. A captain a million voxels away never shuts it.
                if (!walls.ShouldShut(At(4f).X, At(4f).Y, [At(40f)]))
                    return Say("    the gate does not shut on a captain four metres in with the gateway clear");
                if (walls.ShouldShut(At(2.8f).X, At(2.8f).Y, Array.Empty<Vector2>()))
                    return Say("    the gate shuts on a captain under three metres in");
                if (walls.ShouldShut(At(-4f).X, At(-4f).Y, Array.Empty<Vector2>()))
                    return Say("    the gate shuts on a captain outside it");
                if (walls.ShouldShut(At(0f).X, At(0f).Y, Array.Empty<Vector2>()))
                    return Say("    the gate shuts on a captain in the gateway");
                if (walls.ShouldShut(At(4f).X, At(4f).Y, [At(1.4f, 0.5f)]))
                    return Say("    the gate shuts with somebody inside the gateway (1.4 m)");
                if (walls.ShouldShut(At(4f).X, At(4f).Y, [At(-1.4f)]))
                    return Say("    the gate shuts with somebody at its threshold outside (1.4 m)");
                if (!walls.ShouldShut(At(4f).X, At(4f).Y, [At(1.7f, 0.5f), At(-1.7f)]))
                    return Say("    the gate does not shut with everyone clear of it (1.7 m)");
                if (walls.ShouldShut(1_000_000f, 1_000_000f, Array.Empty<Vector2>()))
                    return Say("    the gate shuts on a captain nowhere near the camp");
                return true;
            });

        // D. THE KEEPER: which stages the walls stand for, and the walls across a run.
        failures += Check("D. which stages the walls stand for: the camp's fight, the chief's entrance and his fight - and only with the captain alive - the very stages the ring holds, and no others; the keeper across a run: nothing before the fight, up and open in the camp's, the gate shut behind the captain who comes in and kept shut through the chief's, down with a dead captain (the gate open and nothing remembered, up and open again when they are back outside) and down for good at the aftermath",
            () =>
            {
                // The walls stand exactly where the ring does, with the captain alive.
                foreach (var stage in Enum.GetValues<PaybackStage>())
                    foreach (var captainAlive in new[] { true, false })
                    {
                        // `stage is A or B or C` is one pattern applied to stage, so the
                        // expectation is that the captain is alive and the stage is one of the
                        // three fight stages. With the captain alive, the answer must also equal
                        // Payback.ArenaUp for every stage.
                        var expected = captainAlive && stage is PaybackStage.Camp or PaybackStage.Entrance or PaybackStage.Boss;
                        if (PaybackWalls.Up(stage, captainAlive) != expected)
                            return Say($"    the walls are {(expected ? "down" : "up")} in {stage} with the captain {(captainAlive ? "alive" : "dead")}");
                        if (captainAlive && PaybackWalls.Up(stage, true) != Payback.ArenaUp(stage))
                            return Say($"    the walls and the ring part company in {stage}");
                    }

                var camp = Camp.At(3000, 3000);
                // A fresh keeper has nothing standing, no shut gate and nothing built. The captain
                // starts sixty voxels outside the gateway.
                var keeper = new PaybackWallKeeper();
                if (keeper.Standing is not null || keeper.GateShut || keeper.Built is not null) return Say("    a new run's keeper has walls");
                var captain = new Player();
                captain.TeleportTo(camp.Beyond(camp.GateHeading, 60f));

                // Before the fight there is nothing.
                var before = Captured(() =>
                {
                    // Inside Captured, each failure is thrown as an InvalidOperationException
                    // whose bare message becomes the failure. The keeper's console lines are
                    // collected in before for the phrase checks afterwards. The five stages ahead
                    // of the fight must all lay nothing.
                    foreach (var stage in new[] { PaybackStage.Waiting, PaybackStage.Huddle, PaybackStage.Talk, PaybackStage.Away, PaybackStage.Briefing })
                        if (Keep(camp, keeper, stage, true, captain, []) is not null) throw new InvalidOperationException($"walls in {stage}");

                    // Laid the moment the fight is the stage, open; the gate shut behind the
                    // captain who comes in, and kept shut through the chief's cutscene and fight.
                    var laid = Keep(camp, keeper, PaybackStage.Camp, true, captain, []);
                    // The first frame at the Camp stage must lay the walls open, and the keeper
                    // must keep what it built.
                    if (laid is null || laid.GateClosed) throw new InvalidOperationException("no open walls in the camp's fight");
                    if (keeper.Built is null) throw new InvalidOperationException("the keeper built nothing");
                    captain.TeleportTo(camp.MiddleAt);
                    // Three frames with the captain at the camp's middle must shut the gate. Both
                    // the keeper's GateShut and the laid walls' GateClosed must say so, and both
                    // must stay that way through the chief's entrance and fight.
                    for (var i = 0; i < 3; i++) Keep(camp, keeper, PaybackStage.Camp, true, captain, []);
                    if (!keeper.GateShut || keeper.Standing?.GateClosed != true)
                        throw new InvalidOperationException("the gate did not shut behind the captain");
                    foreach (var stage in new[] { PaybackStage.Entrance, PaybackStage.Boss })
                    {
                        laid = Keep(camp, keeper, stage, true, captain, []);
                        if (laid is null || !laid.GateClosed || !keeper.GateShut)
                            throw new InvalidOperationException($"the walls came down or the gate opened in {stage}");
                    }

                    // Down with a dead captain, the gate open and nothing remembered.
                    if (Keep(camp, keeper, PaybackStage.Boss, false, captain, []) is not null
                        || keeper.GateShut || keeper.CaptainInside is not null || keeper.Standing is not null)
                        throw new InvalidOperationException("a dead captain's fight keeps its walls");

                    // Back outside: up again, open.
                    captain.TeleportTo(camp.Beyond(camp.GateHeading, 60f));
                    // Alive again but back outside in the Boss stage, the walls must rise open
                    // with the keeper's gate not shut. Every stage from the aftermath on must then
                    // lay nothing and leave nothing standing.
                    laid = Keep(camp, keeper, PaybackStage.Boss, true, captain, []);
                    if (laid is null || laid.GateClosed || keeper.GateShut)
                        throw new InvalidOperationException("the walls did not come up open for a captain back outside");
                    foreach (var stage in new[] { PaybackStage.Aftermath, PaybackStage.Leaving, PaybackStage.Homeward, PaybackStage.Done })
                        if (Keep(camp, keeper, stage, true, captain, []) is not null || keeper.Standing is not null)
                            throw new InvalidOperationException($"walls in {stage}");
                }, out var failure);
                if (failure is not null) return Say("    " + failure + "\n" + before);
                // The captured output must include the keeper's three announcements: walls up with
                // the gate open, gate shut, and walls down.
                if (!before.Contains("the camp's walls are up, the gate open")
                    || !before.Contains("the camp's gate is shut behind them")
                    || !before.Contains("the camp's walls are down"))
                    return Say($"    the keeper said nothing of its walls going up, the gate shutting, or the walls coming down:\n{before}");

                // And the camp's fight before the camp has been found: there is no camp to lay
                // walls at, and the keeper lays none.
                var blind = new PaybackWallKeeper();
                // Keep is given a null site, as happens before the camp is found, and must answer
                // null and build nothing. The expression reads as (answer null and Built null) or
                // Say.
                return blind.Keep(Dt, PaybackStage.Camp, true, null, captain, true,
                                  camp.World, Array.Empty<Mob>(), () => Array.Empty<Mob>(), null, v => v)
                    is null && blind.Built is null
                    || Say("    walls were laid before the camp's place was found");
            });

        // D. THE WALLS WAIT for a body in their line, a few seconds at the most; the premise
        // shown real: a body inside a wall column when it goes up is thrown up the column.
        failures += Check("D. walls are laid only when nobody stands in their line - a body inside a wall's cells is lifted out over the top of it (VoxelBody) - waited for a few seconds at the most; the premise shown real: a body inside a wall column when it goes up IS thrown up the column",
            () =>
            {
                var camp = Camp.At(3000, 3000);
                var (bandit, _) = Kinds();
                var captain = new Player();
                captain.TeleportTo(camp.Beyond(camp.GateHeading, 60f));

                // A body standing on one of the walls' columns - laid anyway, it is thrown up
                // the wall.
                camp.Lay(laid: false);
                var cell = Columns(camp, camp.Walls.Walls).First(c => !camp.Logs.Contains(c));
                // Feet sit a hundredth above GroundY + 1. Field reads stone at y 80 and below, so
                // the body stands on the ground in a log-free wall column.
                var inTheLine = new Vector3(cell.X + 0.5f, 81.01f, cell.Z + 0.5f);     // standing on the ground
                var stuck = new Mob(bandit, inTheLine, 1, new Random(3)) { Scripted = true };
                // The walls are laid anyway, gate open, while the bandit stands there. Within one
                // second its feet must rise to within four voxels of the wall's top.
                camp.Lay(laid: true, gateShut: false);
                var highest = stuck.Feet.Y;
                for (var f = 0; f < 60; f++)
                {
                    stuck.Update(camp.World, Dt, captain, true);
                    highest = MathF.Max(highest, stuck.Feet.Y);
                }
                camp.Lay(laid: false);
                if (highest < camp.Walls.Walls.MaxY - 4)
                    return Say($"    a body laid inside a wall rose to y {highest:F0} of {camp.Walls.Walls.MaxY} - the lift the keeper guards against is not what the keeper was written for");

                // The keeper: up once the line is clear - and waited for a few seconds at the
                // most while somebody stands in it.
                stuck = new Mob(bandit, inTheLine, 1, new Random(3)) { Scripted = true, Pinned = true };
                // Pinned keeps the body where it is placed. Two seconds with it in the line must
                // lay nothing. Moved 40 voxels along Z it leaves the line, and the very next frame
                // must lay the walls.
                var keeper = new PaybackWallKeeper();
                var waits = Captured(() =>
                {
                    for (var f = 0; f < 120; f++)
                        if (Keep(camp, keeper, PaybackStage.Camp, true, captain, [stuck]) is not null)
                            throw new InvalidOperationException($"walls laid round a body at frame {f}");

                    stuck.PlaceFeet(inTheLine + new Vector3(0, 0, 40));
                    if (Keep(camp, keeper, PaybackStage.Camp, true, captain, [stuck]) is null)
                        throw new InvalidOperationException("the walls were not laid once nobody stood in the line");

                    // And never longer than a few seconds: a body that never leaves the line
                    // is waited for between seven and twelve seconds.
                    var late = new PaybackWallKeeper();
                    var forever = new Mob(bandit, inTheLine, 1, new Random(4)) { Scripted = true, Pinned = true };
                    StoryWalls? said = null;
                    // A second pinned body stays in the line for good. The walls must be laid by
                    // frame 720 (twelve seconds) but not before frame 420 (seven seconds). frame
                    // counts every Keep call, including the one that laid the walls.
                    var frame = 0;
                    while (frame < 720 && said is null)
                    {
                        said = Keep(camp, late, PaybackStage.Camp, true, captain, [forever]);
                        frame++;
                    }
                    if (said is null) throw new InvalidOperationException("the walls waited for ever on a body in their line");
                    if (frame < 420) throw new InvalidOperationException($"the walls waited only {frame / 60f:F1} s");
                }, out var failure);
                // Lifted before returning, whether or not a failure was thrown, so the shared camp
                // carries no walls into the next check.
                camp.Lay(laid: false);
                if (failure is not null) return Say("    " + failure);
                return waits.Contains("the camp's walls wait")
                    || Say("    the keeper did not say the walls were waiting");
            });

        // D. A RESET: a captain's death or the keeper's Reset takes the walls off, opens the
        // gate and forgets every spot, once; the next frames lay them as the fight's first did.
        failures += Check("D. A RESET puts the walls and the gate as they were at the fight's start - once, whoever triggers it (the Gamemaker/Talvalor, 2026-10-09: \"if the quest leader dies during any fight everyone restarts the fight\"): a captain's death (the walls' own rule) or the keeper's Reset (a new world, a load, an abandoned quest, a party's restart) takes the walls off, opens the gate and forgets where anyone stood; the next frames lay them exactly as the fight's first did; a second reset finds nothing and says nothing",
            () =>
            {
                var camp = Camp.At(3000, 3000);
                var bandit = Kinds().Bandit;
                var keeper = new PaybackWallKeeper();
                var captain = new Player();
                var crowd = new List<Mob>
                {
                    new(bandit, camp.StartInside(camp.GateHeading + 0.4f, 20f), 1, new Random(70)) { Scripted = true },
                    new(bandit, camp.StartInside(camp.GateHeading - 0.4f, 25f), 1, new Random(71)) { Scripted = true },
                };
                // The two bandits' starting feet, kept so Restart can put the crowd back exactly
                // as it stood at the fight's start.
                var places = crowd.Select(m => m.Feet).ToList();

                // The fight's start: the captain outside, the crowd in their places.
                void Restart()
                {
                    // The fight's start: the captain 60 voxels out past the gateway, and each
                    // bandit back on its recorded spot.
                    captain.TeleportTo(camp.Beyond(camp.GateHeading, 60f));
                    for (var i = 0; i < crowd.Count; i++) crowd[i].PlaceFeet(places[i]);
                }

                void Play(int frames)
                {
                    // Frames at the Camp stage with the captain alive. In each frame the keeper
                    // runs before the creatures and the captain (see Frame).
                    for (var f = 0; f < frames; f++) Frame(camp, keeper, PaybackStage.Camp, captain, crowd);
                }

                // Late in the fight: the captain inside, the gate shut, one bandit set back.
                WallsSnap Late()
                {
                    // Ninety frames with the captain at the middle shut the gate. One bandit is
                    // then set twelve voxels outside the gateway, so the next frame's net puts it
                    // back and adds one stray.
                    captain.TeleportTo(camp.MiddleAt);
                    Play(90);
                    crowd[0].PlaceFeet(camp.Beyond(camp.GateHeading, 12f));
                    Play(1);
                    return Snap(keeper);
                }

                var fight = Captured(() =>
                {
                    Restart();
                    Play(3);
                    var start = Snap(keeper);
                    // The start that later snapshots are compared against: laid, gate open, no
                    // captain spot, both bandits remembered, no strays. WallsSnap is a record
                    // struct, so != compares all six fields.
                    if (!start.Laid || start.GateClosed || start.GateShut || start.CaptainKnown || start.Remembered != crowd.Count || start.Strays != 0)
                        throw new InvalidOperationException($"the fight's start is not what the check takes it for: {start}");
                    var late = Late();
                    if (!late.Laid || !late.GateClosed || !late.GateShut || !late.CaptainKnown || late.Remembered != crowd.Count || late.Strays != 1)
                        throw new InvalidOperationException($"the late fight is not what the check takes it for: {late}");

                    // A death: the walls down, the gate open, nothing remembered.
                    if (Keep(camp, keeper, PaybackStage.Camp, false, captain, crowd) is not null
                        || Snap(keeper) != (late with { Laid = false, GateClosed = false, GateShut = false, CaptainKnown = false, Remembered = 0 }))
                        throw new InvalidOperationException($"a death left the walls as {Snap(keeper)}");

                    // The fight again: as at its start, and late again as before.
                    Restart();
                    Play(3);
                    // The death above must change only the five fields named in its with
                    // expression. Strays is left alone, so the late fight's single stray survives
                    // the death, and the replayed start must equal the first start with Strays at
                    // 1. A second Late then raises it to 2.
                    if (Snap(keeper) != (start with { Strays = 1 }))
                        throw new InvalidOperationException($"after a death the walls stand as {Snap(keeper)}, not as at the start {start}");
                    var again = Late();
                    if (!again.GateShut || again.Strays != 2)
                        throw new InvalidOperationException($"the fight did not go late again: {again}");
                }, out var failure);
                if (failure is not null) return Say("    " + failure + "\n" + fight);

                // The keeper's Reset, twice.
                var first = false;
                var second = true;
                // Reset answers true the first time it takes something down and false the second
                // time. Unlike a death it also zeroes Strays, because the snapshot afterwards must
                // be all false and zero.
                var reset = Captured(() =>
                {
                    first = keeper.Reset();
                    second = keeper.Reset();
                }, out failure);
                if (failure is not null) return Say("    " + failure);
                // Reset does not pass through the Keep helper, so the world's walls are lifted
                // here by hand before the snapshot.
                camp.World.Walls = null;
                var after = Snap(keeper);
                if (!first || second)
                    return Say($"    a reset said {first}, and the same reset again said {second} - once means true, then false");
                if (after != new WallsSnap(false, false, false, false, 0, 0))
                    return Say($"    a reset left {after}");
                // Splitting on the phrase gives one more piece than there are occurrences, so
                // Length - 1 counts how often the reset announced the walls down.
                var downs = reset.Split("the camp's walls are down").Length - 1;
                if (downs != 1)
                    return Say($"    the reset said the walls were down {downs} times, not once:\n{reset}");

                // The next frames lay them as the fight's first did.
                Captured(() =>
                {
                    Restart();
                    Play(3);
                }, out failure);
                camp.Lay(laid: false);
                if (failure is not null) return Say("    " + failure);
                var restarted = Snap(keeper);
                // After the reset, three frames must give laid, gate open, no captain spot, both
                // bandits remembered and no strays.
                return restarted == new WallsSnap(true, false, false, false, crowd.Count, 0)
                    || Say($"    after a reset the walls stand as {restarted}, not as at the start of the fight");
            });

        // E. THE SAFETY NET: a body found outside the SHUT wall, or past the ring, goes back
        // where it last stood inside.
        failures += Check("E. the safety net: the chief, a bandit and a guard found outside the SHUT wall - the cell against its outer face included - or past the ring go back to the last spot they stood on the ground inside (a guard who never stood inside, to the captain's), momentum dropped, and the console says so; the captain found outside the shut wall goes back to theirs; nothing is done to anyone outside an OPEN gate (a creature may meet the captain at the rocks) except past the ring - and the captain is the ring's own",
            () =>
            {
                var camp = Camp.At(3000, 3000);
                var (bandit, chief) = Kinds();
                var captain = new Player();
                var keeper = new PaybackWallKeeper();

                // The chief a radian to one side of the gate and a bandit a radian to the other,
                // both twenty voxels in and scripted.
                var boss = new Mob(chief, camp.StartInside(camp.GateHeading + 1f, 20f), 1, new Random(7)) { Scripted = true };
                var thug = new Mob(bandit, camp.StartInside(camp.GateHeading - 1f, 20f), 1, new Random(8)) { Scripted = true };
                var all = new List<Mob> { boss, thug };
                var corrections = Captured(() =>
                {
                    // The captain stands forty voxels in, two radians round from the gate. Ninety
                    // frames must shut the gate and store last-inside spots for the captain and
                    // both creatures.
                    captain.TeleportTo(camp.StartInside(camp.GateHeading + 2f, 40f));
                    for (var f = 0; f < 90; f++) Frame(camp, keeper, PaybackStage.Camp, captain, all);
                    if (!keeper.GateShut) throw new InvalidOperationException("the gate did not shut with the captain inside and the gateway clear");
                    if (keeper.CaptainInside is null || !keeper.LastInside.ContainsKey(boss) || !keeper.LastInside.ContainsKey(thug))
                        throw new InvalidOperationException("the last spots of the captain and the creatures were not kept");
                    var at = keeper.LastInside[boss];
                    var atThug = keeper.LastInside[thug];
                    if (keeper.Strays != 0) throw new InvalidOperationException($"{keeper.Strays} strays before anyone had strayed");

                    // The chief outside, past the gateway.
                    boss.PlaceFeet(camp.Beyond(camp.GateHeading + 1f, 14f));
                    // After one frame the chief must be back inside within 0.01 m of his stored
                    // spot, his horizontal velocity must be below 0.01, and Strays must read 1.
                    Frame(camp, keeper, PaybackStage.Camp, captain, all);
                    if (!camp.Walls.Inside(boss.Feet.X, boss.Feet.Z) || WolfPack.FlatMetres(boss.Feet, at) > 0.01f)
                        throw new InvalidOperationException($"the chief was not set back where he stood ({boss.Feet})");
                    if (new Vector2(boss.Velocity.X, boss.Velocity.Z).Length() > 0.01f)
                        throw new InvalidOperationException("the chief keeps his momentum");
                    if (keeper.Strays != 1) throw new InvalidOperationException($"{keeper.Strays} strays after one");

                    // A bandit just past the wall's outer face.
                    thug.PlaceFeet(camp.Beyond(camp.GateHeading - 1f, 2.5f));
                    Frame(camp, keeper, PaybackStage.Camp, captain, all);
                    if (!camp.Walls.Inside(thug.Feet.X, thug.Feet.Z) || WolfPack.FlatMetres(thug.Feet, atThug) > 0.01f)
                        throw new InvalidOperationException($"a bandit at the wall's outer face was not set back ({thug.Feet})");

                    // A guard who never stood inside goes to the captain's last spot.
                    var guard = new Mob(bandit, camp.Beyond(camp.GateHeading, 3f), 1, new Random(9)) { Scripted = true };
                    all.Add(guard);
                    Frame(camp, keeper, PaybackStage.Camp, captain, all);
                    if (!camp.Walls.Inside(guard.Feet.X, guard.Feet.Z))
                        throw new InvalidOperationException($"a guard outside the shut gate was not brought in ({guard.Feet})");
                    // The captain's stored spot must lie at least 20 m from the camp's middle;
                    // otherwise a guard landing at the middle could pass the 8 m test below by
                    // chance.
                    if (WolfPack.FlatMetres(keeper.CaptainInside!.Value, camp.MiddleAt) < 20f)
                        throw new InvalidOperationException("the check's captain stands too near the camp's middle to tell the captain's spot from it");
                    if (WolfPack.FlatMetres(guard.Feet, keeper.CaptainInside.Value) > 8f)
                        throw new InvalidOperationException($"a guard was set down {WolfPack.FlatMetres(guard.Feet, keeper.CaptainInside.Value):F0} m from the captain, not at the captain's last spot");

                    // And the captain found outside the shut wall goes back to theirs.
                    captain.TeleportTo(camp.Beyond(camp.GateHeading, 10f));
                    Frame(camp, keeper, PaybackStage.Camp, captain, all);
                    if (!camp.Walls.Inside(captain.Position.X, captain.Position.Z))
                        throw new InvalidOperationException($"the captain outside the shut gate was not set back ({captain.Position})");

                    // Past the ring: a creature out there is fetched back too.
                    var wide = (camp.Ring.X, camp.Ring.Z, camp.Ring.Radius);
                    // The chief is put 30 voxels past the ring's edge, with Radius converted to
                    // voxels for the offset. This frame passes the ring so the net knows its edge.
                    boss.PlaceFeet(new Vector3(camp.Ring.X + WorldScale.ToVoxels(camp.Ring.Radius) + 30f, 81.05f, camp.Ring.Z));
                    Frame(camp, keeper, PaybackStage.Camp, captain, all, ring: wide);
                    if (!camp.Walls.Inside(boss.Feet.X, boss.Feet.Z))
                        throw new InvalidOperationException("the chief past the ring was not set back");
                }, out var failure);
                if (failure is not null) return Say("    " + failure + "\n" + corrections);
                // Five set-backs are expected: the chief, the bandit, the guard, the captain, and
                // the chief past the ring. Each one prints a SAFETY NET line.
                var lines = corrections.Split("SAFETY NET - ").Length - 1;
                if (lines != 5 || !corrections.Contains("outside the shut walls") || !corrections.Contains("past the ring's edge")
                    || !corrections.Contains("the captain was found"))
                    return Say($"    the net did not say what it did (five set-backs, {lines} said):\n{corrections}");

                // ... and outside an open gate nothing is done to the creatures - but past the
                // ring they are fetched back, and the captain is the ring's own.
                var open = new PaybackWallKeeper();
                // A second keeper, with the captain fifty voxels outside. Thirty frames must leave
                // the gate open and count no strays, even though both bandits stand outside.
                var wanderer = new Mob(bandit, camp.Beyond(camp.GateHeading, 20f), 1, new Random(10)) { Scripted = true };
                var gone = new Mob(bandit, camp.Beyond(camp.GateHeading, 20f), 1, new Random(11)) { Scripted = true };
                var captainOut = new Player();
                var past = new Vector3(camp.Ring.X + WorldScale.ToVoxels(camp.Ring.Radius) + 30f, 81.05f, camp.Ring.Z);
                captainOut.TeleportTo(camp.Beyond(camp.GateHeading, 50f));
                var wide2 = (camp.Ring.X, camp.Ring.Z, camp.Ring.Radius);
                var openFrames = Captured(() =>
                {
                    var crowd = new List<Mob> { wanderer, gone };
                    for (var f = 0; f < 30; f++)
                        Frame(camp, open, PaybackStage.Camp, captainOut, crowd, ring: wide2);
                    if (open.GateShut || open.Strays != 0)
                        throw new InvalidOperationException("the net acted on creatures outside an OPEN gate, inside the ring");
                    // One bandit and the captain then go past the ring's edge together. Only the
                    // bandit is fetched (Strays becomes 1), and the captain must stay within 0.5
                    // of where they were put.
                    gone.PlaceFeet(past);
                    captainOut.TeleportTo(past);
                    Frame(camp, open, PaybackStage.Camp, captainOut, crowd, ring: wide2);
                    if (open.Strays != 1 || !camp.Walls.Inside(gone.Feet.X, gone.Feet.Z))
                        throw new InvalidOperationException("a creature past the ring's edge was not set back (the gate open)");
                    if (WolfPack.FlatMetres(captainOut.Position, past) > 0.5f)
                        throw new InvalidOperationException("the net set a captain past the ring back - the arena's ring does that, with its slack");
                }, out var openFailure);
                camp.Lay(laid: false);
                return openFailure is null || Say("    " + openFailure + "\n" + openFrames);
            });

        // E. A SET-BACK IS NEVER BURIED: a spot something solid now stands on is moved to the
        // nearest clear ground inside the walls, and a creature with no spot of its own is set
        // down at the captain's.
        failures += Check("E. a set-back never buries a body: if something solid has come to stand on the spot a creature last stood on, it is set down on the nearest clear ground inside the walls instead; one with no spot anywhere is set down at the captain's, else the camp's middle",
            () =>
            {
                var camp = Camp.At(3000, 3000);
                var (_, chief) = Kinds();
                var captain = new Player();
                var keeper = new PaybackWallKeeper();

                var boss = new Mob(chief, camp.StartInside(camp.GateHeading + 1f, 20f), 1, new Random(7)) { Scripted = true };
                Captured(() =>
                {
                    captain.TeleportTo(camp.MiddleAt);
                    for (var f = 0; f < 90; f++) Frame(camp, keeper, PaybackStage.Camp, captain, [boss]);   // gate shut
                    if (!keeper.GateShut) throw new InvalidOperationException("no gate shut");

                    // Solid ground on the spot he last stood on, and he is outside.
                    camp.Fill(keeper.LastInside[boss], radius: 3, tall: 12);
                    // A 7 by 7 block of stone, radius 3 round the chief's stored spot and twelve
                    // voxels tall, covers that spot. The chief is then put outside, so the net
                    // must pick other ground.
                    boss.PlaceFeet(camp.Beyond(camp.GateHeading + 1f, 14f));
                    Frame(camp, keeper, PaybackStage.Camp, captain, [boss]);
                }, out var failure);
                if (failure is not null) return Say("    " + failure);
                if (!camp.Walls.Inside(boss.Feet.X, boss.Feet.Z))
                    return Say($"    the chief was not set back inside ({boss.Feet})");
                // StandsClear tests the chief's whole box against the world, and the ground cell
                // under its feet.
                if (!camp.StandsClear(boss.Feet, chief.Width, chief.Height))
                    return Say($"    the chief was set down inside a block at ({boss.Feet})");

                // And one with no spot of its own at all: set down at the captain's spot.
                camp.Fill(default, 0, 0);
                // Filling with radius 0 only lifts the previous block. This chief-sized creature
                // outside has a fresh keeper that has stored nothing for it, and one frame must
                // leave it inside and standing clear.
                var lost = new Mob(chief, camp.Beyond(camp.GateHeading, 30f), 1, new Random(11)) { Scripted = true };
                var fresh = new PaybackWallKeeper();
                var arrived = new Player();
                arrived.TeleportTo(camp.MiddleAt);
                Captured(() => Frame(camp, fresh, PaybackStage.Camp, arrived, [lost]), out failure);
                if (failure is not null) return Say("    " + failure);
                return camp.Walls.Inside(lost.Feet.X, lost.Feet.Z)
                    && camp.StandsClear(lost.Feet, chief.Width, chief.Height)
                    || Say($"    a creature with no spot of its own was not set down inside, clear ({lost.Feet})");
            });

        // E. A WHOLE FIGHT INSIDE THE WALLS - the gate shut behind the captain; everyone stays
        // in; and the net has nothing to do.
        failures += Check("E. a whole fight inside the walls: the captain walks in through the open gate with the camp's hunters coming out to meet them, the gate shuts behind them; then thirty seconds of the captain running, sprinting and jumping along the wall's inner face with the bandits and a chief on their heels - nobody is ever outside and the net never has to act; and with four bandits left outside as the gate shuts they are all in by the next frame, set back by the net",
            () =>
            {
                var camp = Camp.At(3000, 3000);
                var (bandit, chief) = Kinds();
                var captain = new Player();
                var keeper = new PaybackWallKeeper();
                var crowd = new List<Mob>();
                // Six hunting bandits in a fan about the gate, 0.15 radians apart and 8 to 18
                // voxels in, plus the chief thirty voxels in. All are seeded.
                for (var i = 0; i < 6; i++)
                    crowd.Add(new Mob(bandit, camp.StartInside(camp.GateHeading + (i - 2.5f) * 0.15f, 8f + i * 2f), 1,
                                      new Random(20 + i)) { Hunts = true });
                crowd.Add(new Mob(chief, camp.StartInside(camp.GateHeading + 0.5f, 30f), 1, new Random(30)) { Hunts = true });

                // The walk in through the gate, and the shut behind the captain.
                var shutAt = 0;
                var maxOutside = 0;
                var fight = Captured(() =>
                {
                    captain.TeleportTo(camp.Beyond(camp.GateHeading, 40f));
                    var route = new[] { camp.GateMiddle, camp.MiddleAt };
                    var leg = 0;
                    // Runs up to forty seconds, until the gate shuts. For the first six seconds
                    // the captain stands still outside so the hunters can come out, then sprints
                    // through the gateway to the middle. maxOutside keeps the most creatures
                    // outside at once and must reach two. shutAt ends as the last frame run.
                    for (var f = 0; f < 2400 && !keeper.GateShut; f++)
                    {
                        if (f >= 360 && leg < route.Length - 1 && WolfPack.FlatMetres(captain.Position, route[leg]) < 1.5f) leg++;
                        Frame(camp, keeper, PaybackStage.Camp, captain, crowd,
                              wish: f < 360 ? Vector3.Zero : camp.WalkTo(captain.Position, route[leg]), sprint: true);
                        maxOutside = Math.Max(maxOutside, crowd.Count(m => !camp.Walls.Inside(m.Feet.X, m.Feet.Z)));
                        shutAt = f;
                    }
                    if (!keeper.GateShut) throw new InvalidOperationException("the gate did not shut as the captain came in");
                    if (maxOutside < 2) throw new InvalidOperationException($"the camp did not come out to meet the captain at the rocks' side ({maxOutside} outside at most) - the scenario is not the one the check means");
                    var before = keeper.Strays;

                    // Thirty seconds of the captain inside: turning laps, sprinting, jumping.
                    for (var f = 0; f < 1800; f++)
                    {
                        // The heading turns 0.35 rad per second, a full turn in about eighteen
                        // seconds, so the captain runs along the inner face, jumping three frames
                        // of every seventy. Any living creature outside in any of the 1800 frames
                        // fails, and the net's count must not change.
                        var turn = camp.GateHeading + f / 60f * 0.35f;
                        Frame(camp, keeper, PaybackStage.Camp, captain, crowd, wish: new Vector3(MathF.Cos(turn), 0, MathF.Sin(turn)),
                              sprint: true, jump: f % 70 < 3);
                        if (!camp.Walls.Inside(captain.Position.X, captain.Position.Z))
                            throw new InvalidOperationException($"the captain left the walls at frame {f}");
                        foreach (var mob in crowd)
                            if (mob.IsAlive && !camp.Walls.Inside(mob.Feet.X, mob.Feet.Z))
                                throw new InvalidOperationException($"a {mob.Kind.Name} was outside at frame {f}, ({mob.Feet.X - camp.SiteX:F0}, {mob.Feet.Z - camp.SiteZ:F0})");
                    }
                    if (keeper.Strays != before)
                        throw new InvalidOperationException($"the net acted {keeper.Strays - before} times in a fight the wall held");
                }, out var failure);
                camp.Lay(laid: false);
                Console.WriteLine($"    the hunters came out to meet the captain ({maxOutside} of {crowd.Count} outside at most); the gate shut {shutAt / 60f:F1} s in; {keeper.Strays} set back by the net in all");
                if (failure is not null) return Say("    " + failure + "\n" + fight);

                // And with the gate shut behind the captain, four bandits left outside are all
                // brought in by the net.
                var left = new List<Mob>();
                // Four scripted bandits 14, 16, 18 and 20 voxels outside, spread 0.25 radians
                // about the gate, with a new keeper and the captain at the middle. Within two
                // seconds the gate must shut and the net must bring all four in, once each.
                for (var i = 0; i < 4; i++)
                    left.Add(new Mob(bandit, camp.Beyond(camp.GateHeading + (i - 1.5f) * 0.25f, 14f + i * 2f), 1,
                                     new Random(50 + i)) { Scripted = true });
                var keeper2 = new PaybackWallKeeper();
                var inside = new Player();
                inside.TeleportTo(camp.MiddleAt);
                var leftOut = Captured(() =>
                {
                    for (var f = 0; f < 120; f++)
                        Frame(camp, keeper2, PaybackStage.Camp, inside, left);
                }, out failure);
                camp.Lay(laid: false);
                if (failure is not null) return Say("    " + failure);
                if (!keeper2.GateShut) return Say("    the gate did not shut with four bandits waiting outside it, far from the gateway");
                if (left.Any(m => !camp.Walls.Inside(m.Feet.X, m.Feet.Z))) return Say("    a bandit left outside the shut gate was not brought in");
                // Four SAFETY NET lines split the output into five pieces, hence a Length of 5.
                return keeper2.Strays == 4 && leftOut.Split("SAFETY NET").Length == 5
                    || Say($"    four stray bandits made {keeper2.Strays} set-backs:\n{leftOut}");
            });

        // F. THE WIRING: the walls are in the world's block read, the bodies and the walks read
        // them, and the Game lays and lifts them in GamePayback.cs.
        failures += Check("F. the wiring: the world's GetBlock lays the walls over its own block (the one place every body, path and leap reads), the body and the creature move through the world they are given, the Gunslinger's leap spots read it; the Game ticks the keeper every frame of PAYBACK, hands the world what it answers, and takes the walls down on a reset",
            () =>
            {
                // Pins passes only when each snippet appears verbatim. Reformatting, renaming or
                // reordering a pinned line fails the check even if the behaviour is kept.
                var world = ReadText("World", "VoxelWorld.cs");
                var body = ReadText("World", "VoxelBody.cs");
                var mob = ReadText("Entities", "Mob.cs");
                var player = ReadText("Core", "Player.cs");
                var gunslinger = ReadText("Entities", "EntityManagerGunslinger.cs");
                var payback = ReadText("Core", "Intro", "GamePayback.cs");

                return Pins(world,
                        ("var block = ReadBlock(wx, wy, wz);\n        return Walls is { } walls ? StoryWalls.Read(walls, block, wx, wy, wz) : block;",
                         "VoxelWorld.GetBlock does not lay the walls over the world's own block"),
                        ("public StoryWalls? Walls { get; set; }", "the world has nowhere to wear walls"))
                    && Pins(body,
                        ("if (Stops(world.GetBlock(bx, by, bz))) return true;",
                         "a body's box does not read the world's blocks (IsColliding)"),
                        ("if (!Stops(world.GetBlock(bx, by, bz))) continue;",
                         "a body's move does not read the world's blocks (MoveAxis)"))
                    && Pins(mob, ("_body.Move(world, _body.Velocity * dt);", "a creature does not move through the world it is given"))
                    && Pins(player, ("_body.Move(world, _body.Velocity * dt);", "the captain does not move through the world they are given"))
                    && Pins(gunslinger,
                        ("if (Blocks.IsSolid(_world.GetBlock(x0 + dx, y0 + dy, z0 + dz))) return false;",
                         "the Gunslinger's leap spot does not read the world's blocks"),
                        ("if (Blocks.IsSolid(_world.GetBlock(x, (int)MathF.Floor(feetY) + up, z))) return false;",
                         "the Gunslinger's arc does not read the world's blocks"))
                    && Pins(payback,
                        ("TickPaybackWalls(run, dt);\n\n        // Blackstake Hold burning",
                         "PAYBACK does not tick its walls every frame, before the camp burns"),
                        ("var laid = run.Wall.Keep(dt, run.Stage, _player.IsAlive && !run.Died, site, _player,",
                         "the Game does not run the keeper with the captain's life and the death"),
                        ("_paybackWalls = laid;\n        WearTheWalls();",
                         "the Game does not hand the world the walls the keeper answers"),
                        ("_payback = null;\n        _paybackWalls = null;\n        WearTheWalls();",
                         "a reset leaves the walls up"),
                        ("var want = _paybackWalls ?? _partyWalls;\n        if (_world is { } world && !ReferenceEquals(world.Walls, want)) world.Walls = want;",
                         "the world does not wear PAYBACK's own walls first, else a party's, else none"),
                        ("(site is null ? [] : _pois.PacksOf(site)).Concat(run.Cast).Distinct().ToList()",
                         "the net does not hold the camp's packs, the chief and the guards"),
                        ("_dungeons.Inside is null && !_player.FlyMode",
                         "the net holds a captain underground or on the free flight"),
                        ("var site = PaybackWalls.Up(run.Stage, _player.IsAlive && !run.Died) ? CampSite(run) : null;",
                         "the camp's site is looked for when no walls stand"));
            });

        // F. PARITY: the walls hold the same in single-player and in an online client's scene:
        // one tick with no online condition, the walls pure game code, and the server's shared
        // world never wearing them.
        failures += Check("F. PARITY: the walls hold in SINGLE-PLAYER PAYBACK and in an online client's scene alike - the one tick (TickQuests -> TickPayback -> TickPaybackWalls) with no Online condition anywhere in it, the keeper and the walls pure game code (nothing of the network, a session, the server or a save), the scene's creatures the player's own game's (docs/online-story.md section 5) so the same wall holds them; and the SERVER's shared world never wears them (it never runs the scene; a PARTY's walls are laid over a member's frames alone - the G checks, online only by design)",
            () =>
            {
                var payback = ReadText("Core", "Intro", "GamePayback.cs");
                var shore = ReadText("Core", "Intro", "GameShore.cs");
                var game = ReadText("Core", "Game.cs");
                var walls = ReadText("Core", "Intro", "PaybackWalls.cs");
                var story = ReadText("World", "StoryWalls.cs");
                // The span runs from TickPaybackWalls' declaration to the next "// THE TICK"
                // marker after it. If either is missing the check fails rather than scan other
                // text.
                var tickPayback = payback.IndexOf("private void TickPaybackWalls(", StringComparison.Ordinal);
                var theTick = payback.IndexOf("// THE TICK", tickPayback, StringComparison.Ordinal);
                if (tickPayback < 0 || theTick < 0) return Say("    TickPaybackWalls is not where the check looks for it");
                var span = payback[tickPayback..theTick];
                if (span.Contains("Online", StringComparison.Ordinal) || span.Contains("Session", StringComparison.Ordinal)
                    || span.Contains("Server", StringComparison.Ordinal))
                    return Say("    TickPaybackWalls has an online condition - single-player would not get it");
                if (!Pins(payback, ("        TickPaybackWalls(run, dt);", "TickPayback does not tick the walls"))) return false;
                if (!Pins(shore, ("        TickPayback(dt);", "TickQuests does not tick PAYBACK"))) return false;
                if (!Pins(game, ("        // The quest's cards, and the captain's chest watched until it is emptied (GameShore).\n        TickQuests(dt);",
                                 "the gameplay frame does not tick the quests unconditionally"))) return false;
                // PartyWalls.cs may mention Server but the other two may not. All three must avoid
                // the network, session and save names.
                foreach (var (name, text) in new[] { ("PaybackWalls.cs", walls), ("StoryWalls.cs", story), ("PartyWalls.cs", ReadText("Core", "Intro", "PartyWalls.cs")) })
                {
                    // The walls' code knows nothing of the network, a session or a save.
                    foreach (var forbidden in name == "PartyWalls.cs"
                        ? new[] { "Online", "Session", "LiteNetLib", "NetProtocol", "SaveGame" }
                        : new[] { "Online", "Session", "LiteNetLib", "NetProtocol", "SaveGame", "Server" })
                        if (text.Contains(forbidden, StringComparison.Ordinal))
                            return Say($"    {name} mentions {forbidden} - the walls are no longer the same in both modes");
                }

                // The server never lays walls over its shared world, nor runs a captain's keeper.
                var server = Path.Combine(Path.GetDirectoryName(root)!, "Belnozo.Server");
                // The server's sources sit beside src/Belnozo in a Belnozo.Server folder. Every
                // .cs file there, except files with SelfTest in the path, is scanned for laying
                // walls or running the keeper.
                if (!Directory.Exists(server)) return Say("    no server source at " + server);
                foreach (var file in Directory.EnumerateFiles(server, "*.cs", SearchOption.AllDirectories))
                {
                    if (file.Contains("SelfTest", StringComparison.Ordinal)) continue;
                    var source = File.ReadAllText(file);
                    if (source.Contains("Voxels.Walls", StringComparison.Ordinal) || source.Contains("_world.Walls", StringComparison.Ordinal)
                        || source.Contains("PaybackWallKeeper", StringComparison.Ordinal))
                        return Say("    the server lays walls over its shared world, or runs a captain's keeper (" + Path.GetFileName(file) + ")");
                }

                // The scene's camp is run by a client's game too, and the keeper is handed its
                // creatures.
                if (Pins(game, ("if (!Online || StoryRunsTheCamp) _pois.Update(dt, _player,",
                        "an online client does not run the scene's own camp - the creatures the wall holds")))
                    return Pins(payback, ("_pois.PacksOf(site)", "the keeper is not handed the camp's creatures"));
                // Reached only when the first of the two final pins fails, which has already
                // printed why. When it holds, the second pin's result is returned.
                return false;
            });

        // F. THE STORY'S PLACES LIE WHERE THE WALLS NEED THEM: the rocks and the party's
        // hiding places outside, a walk from the rocks in through the open gateway, and the
        // chief's entrance well inside.
        failures += Check("F. the story's own places lie where the walls need them: the rocks outside the gate where the captain begins the fight and where a death wakes them (PAYBACK's own hiding place, on either side of the gate's road) and where the party crouches are all OUTSIDE the walls - and from the rocks a captain walks in through the open gateway to the camp's middle, as they would with no wall - while the chief's entrance (where he stops, the guards a leap in front, the captain behind them) lies INSIDE the shut walls with room to spare, so the net never moves the party under a cutscene",
            () =>
            {
                var camp = Camp.At(3000, 3000);
                // The muster sits at the centre of the site cell. HidingPlace gives the rocks, a
                // way point and one crouch spot.
                var muster = new Vector3(camp.SiteX + 0.5f, Camp.GroundY, camp.SiteZ + 0.5f);

                // The rocks, their twin across the road, and the places the party crouches.
                var cutscenes = Payback.HidingPlace(muster, camp.Hold.Gates.Count > 0 ? new Vector2(camp.Hold.Gates[0].X, camp.Hold.Gates[0].Z) : null, null);
                var (start, way, crouchA) = cutscenes;
                // The rocks' twin is start mirrored through the crouch spot: a start at (10, 0)
                // and a crouch at (12, 0) give (14, 0).
                var other = crouchA + (crouchA - start);
                var spots = new List<(string Name, Vector3 At)>
                {
                    ("the rocks", start),
                    ("the rocks on the road's other side", new Vector3(other.X, start.Y, other.Z)),
                };
                foreach (var place in Payback.HidingPlaces(start, way, crouchA))
                    spots.Add(("a place the party crouches", place));

                foreach (var (name, at) in spots)
                    if (camp.Walls.Inside(at.X, at.Z))
                        return Say($"    {name} ({at.X - camp.SiteX:F0}, {at.Z - camp.SiteZ:F0}) lies INSIDE the walls - the captain would begin the fight shut in");

                // Walked twice: once with the walls laid and the gate open, once with no walls.
                // Five still frames first settle the captain onto the ground.
                foreach (var laid in new[] { false, true })
                {
                    camp.Lay(laid, gateShut: false);
                    var captain = new Player();
                    captain.TeleportTo(new Vector3(start.X, 81.01f, start.Z));
                    for (var f = 0; f < 5; f++) captain.Update(camp.World, Dt, Vector3.Zero, false);
                    var inside = WalkIn(camp, captain);
                    camp.Lay(laid: false);
                    if (!inside) return Say($"    a captain walking from the rocks to the camp's middle {(laid ? "with the walls up and the gate open" : "with no walls at all")} was not inside the walls at the end ({captain.Position.X - camp.SiteX:F0}, {captain.Position.Z - camp.SiteZ:F0})");
                }

                // The chief's entrance, placed the way GamePayback.cs places it, must lie inside
                // the walls with room to spare.
                if (camp.Hold.Bosses is not [{ Building: { } building }])
                    return Say("    no hall for the chief to come out of");
                // The list pattern above passes only with exactly one boss that has a building.
                // The door gives its middle and an outward direction, and the spots below copy the
                // arithmetic that the last Pins hold GamePayback.cs to.
                var door = PoiFeature.BuildingDoor(camp.Hold, building, camp.SiteX, camp.SiteZ, BuildStyle.ForBiome(Biome.Plains));
                if (door is not { } found) return Say("    no hall for the chief to come out of");
                var (doorMiddle, outward) = found;
                // The chief stops 2.5 voxels plus 3.5 m out from the door. The muster is 6.5 m
                // further on and the captain 6.5 m beyond the muster. The three guards stand
                // across the muster at -2.1, 0 and 2.1 m, with the middle one 0.6 m back toward
                // the door.
                var stopAt = doorMiddle + outward * 2.5f + outward * WorldScale.ToVoxels(3.5f);
                var muster2 = stopAt + outward * WorldScale.ToVoxels(6.5f);
                var side = new Vector3(-outward.Z, 0, outward.X);
                var entrance = new List<(string Name, Vector3 At)>
                {
                    ("the chief's stop", stopAt),
                    ("the muster", muster2),
                    ("the captain's stand", muster2 + outward * WorldScale.ToVoxels(6.5f)),
                };
                for (var i = 0; i < 3; i++) entrance.Add(($"guard {i + 1}'s place", muster2 + side * WorldScale.ToVoxels((i - 1) * 2.1f) - outward * WorldScale.ToVoxels(i == 1 ? 0.6f : 0f)));

                // The columns are read with the gate shut, so the gateway counts as wall in the
                // distance test.
                camp.Lay(laid: true, gateShut: true);
                var wall = Columns(camp, camp.Walls.Walls);
                camp.Lay(laid: false);
                var worst = float.MaxValue;
                foreach (var (name, at) in entrance)
                {
                    if (!camp.Walls.Inside(at.X, at.Z))
                        return Say($"    {name} ({at.X - camp.SiteX:F0}, {at.Z - camp.SiteZ:F0}) lies OUTSIDE the walls - the net would move the party in the middle of the chief's entrance");
                    // Grows a square radius until Near finds a wall column. A place passes only if
                    // its first hit is at 4 or more voxels; worst keeps the smallest radius found.
                    var ring = 1;
                    while (ring < 80 && !Near(wall, (int)MathF.Floor(at.X), (int)MathF.Floor(at.Z), ring)) ring++;
                    worst = MathF.Min(worst, ring);
                    if (ring <= 3) return Say($"    {name} ({at.X - camp.SiteX:F0}, {at.Z - camp.SiteZ:F0}) stands {ring} voxels from the wall - too near for the net's edge");
                }
                Console.WriteLine($"    the rocks lie outside the walls and a walk from them goes in by the gateway; the chief's entrance ({entrance.Count} places) stands inside, the nearest {worst:F0} voxels from the wall");

                // The scene's own figures are placed where this check takes them.
                return Pins(ReadText("Core", "Intro", "GamePayback.cs"),
                    ("run.WalkOutTo = start + outward * V(Payback.WalkOutMetres);", "the chief's stop is not where the walls check takes it"),
                    ("var muster = run.WalkOutTo.Value + outward * V(Payback.MusterMetres);", "the guards' muster is not where the walls check takes it"),
                    ("var at = muster + side * V((i - 1) * 2.1f) - outward * V(i == 1 ? 0.6f : 0f);", "the guards' places are not where the walls check takes them"),
                    ("var captain = muster + outward * V(Payback.CaptainBackMetres);", "the captain's stand is not where the walls check takes it"));
            });

        // G. A PARTY'S MEMBERS ARE HELD BY THE SAME WALLS: a member's body is stepped by the
        // server's world, so the server lays the host's word (PartyWalls) over its frames.
        failures += Check("G. A PARTY'S MEMBERS (the Gamemaker/Talvalor, 2026-10-09: \"members in the hosted phase must be held by the same invisible walls as the host\"): the walls the host's game lays over ITS world do not touch a member, whose body is the server's - the very throws they stop carry a member out of the camp through the server's world - so the server lays the host's word (PartyWalls) over the member's frames: held from every side, thrown or walking, with the gate shut; the gateway a way in and out while it is open; the gate shut only when no member stands in it; a member inside the line as it goes up not lifted over it; one found outside the shut wall set back in - and a RESET (Down) takes it all off, once, nothing remembered",
            () =>
            {
                var camp = Camp.At(3000, 3000);
                // shared has no walls set, so stepping through it is stepping a member through the
                // server's plain world. held is the server-side party walls, built from the same
                // feature.
                var shared = new Field(camp.Feature, Camp.GroundY);     // the server's own world: no walls
                var held = new PartyWalls(PaybackWalls.For(camp.Feature)!, (camp.SiteX, camp.SiteZ));
                var lobs = new[] { (24f, 30f), (20f, 60f) };
                var width = Player.Width;
                var height = Player.Height;

                // 1. The throws the host's walls hold the captain against carry a member out
                //    through the server's own world.
                camp.Lay(laid: true);
                var throws = 0;
                var heldByHost = 0;
                var gotOut = 0;
                for (var s = 0; s < 24; s++)
                    foreach (var (horizontal, upward) in lobs)
                    {
                        var heading = s * MathF.Tau / 24f;
                        var from = camp.StartInside(heading, 12f);
                        void Launch(Player p) => p.Hurl(new Vector3(MathF.Cos(heading) * horizontal, upward, MathF.Sin(heading) * horizontal));
                        throws++;
                        // Each lob is flown twice from the same start: through the laid camp
                        // world, where it must be held, and through the shared Field, where at
                        // least half of the 48 must get out.
                        if (!Escapes(camp, from, Launch, out _)) heldByHost++;
                        if (Escapes(camp, from, Launch, out _, shared)) gotOut++;
                    }
                camp.Lay(laid: false);
                Console.WriteLine($"    {throws} throws: the host's walls held the captain {heldByHost} times; the same throws through the server's own world carried a member out {gotOut} times");
                if (heldByHost != throws) return Say("    the host's walls let its own captain out");
                if (gotOut < throws / 2) return Say($"    only {gotOut} of {throws} throws got a member out of the shared world - the premise (the host's walls do not hold a member) is not shown");

                // 2. The host's word Shut laid over the server's world holds the member, thrown
                //    or walking.
                held.Tell(WallsState.Shut);
                // Tick takes the bodies to wait for and the host's spot. With neither given, the
                // told Shut takes effect.
                held.Tick(Array.Empty<(Vector3, float, float)>(), null);
                if (held.Effective != WallsState.Shut) return Say($"    the host's word Shut left the members' walls {held.Effective}");
                var over = held.Over(shared);
                for (var s = 0; s < 24; s++)
                    foreach (var (horizontal, upward) in lobs)
                    {
                        var heading = s * MathF.Tau / 24f;
                        var from = camp.StartInside(heading, 12f);
                        // Holds is asked per member id. A member first seen standing clear of the
                        // line must be laid on.
                        if (!held.Holds(1, from, width, height)) return Say("    the walls are not laid on a member who stands clear of them");
                        if (Escapes(camp, from, p => p.Hurl(new Vector3(MathF.Cos(heading) * horizontal, upward, MathF.Sin(heading) * horizontal)), out var where, over))
                            return Say($"    a member thrown at the server's walls at {heading * 180 / MathF.PI:F0} degrees was outside the camp at ({where.X - camp.SiteX:F0}, {where.Z - camp.SiteZ:F0})");
                    }
                for (var s = 0; s < 24; s++)
                {
                    var heading = s * MathF.Tau / 24f;
                    var member = new Player();
                    member.TeleportTo(camp.StartInside(heading, 12f));
                    var toward = new Vector3(MathF.Cos(heading), 0, MathF.Sin(heading));
                    for (var f = 0; f < 600; f++)
                    {
                        // Each walker gets its own id, 100 plus its heading index. Each frame
                        // steps through the walls only while Holds says so.
                        var ground = held.Holds(100 + s, member.Position, width, height) ? over : shared;
                        member.Update(ground, Dt, toward, f % 45 < 3, true);
                        if (camp.Walls.StrayOf(member.Position.X, member.Position.Z, true, null) != Stray.None)
                            return Say($"    a member walked out through the server's walls at {heading * 180 / MathF.PI:F0} degrees after {f} frames");
                    }
                }

                // 3. The host's open gate is a way out.
                held.Tell(WallsState.Open);
                held.Tick(Array.Empty<(Vector3, float, float)>(), null);
                if (held.Effective != WallsState.Open || held.Standing!.GateClosed) return Say("    the host's word Open did not open the gate");
                var walker = new Player();
                walker.TeleportTo(camp.StartInside(camp.GateHeading, 10f));
                var gateOut = camp.Beyond(camp.GateHeading, 30f);
                for (var f = 0; f < 480; f++)
                    walker.Update(over, Dt, camp.WalkTo(walker.Position, gateOut), false, true);
                if (camp.Walls.Inside(walker.Position.X, walker.Position.Z))
                    return Say("    a member could not walk out of the camp through the gate the host left open");

                //    ... and the gate does not shut while a member stands in it.
                held.Tell(WallsState.Shut);
                // Shut is told while a member stands in the gateway, so Effective must stay Open.
                // A tick with the member thirty voxels in must report the change and shut. A tick
                // with nothing new must report no change.
                held.Tick([(camp.GateMiddle, width, height)], null);
                if (held.Effective != WallsState.Open) return Say("    the gate shut on a member standing in the gateway");
                if (!held.Tick([(camp.StartInside(camp.GateHeading, 30f), width, height)], null)
                    || held.Effective != WallsState.Shut)
                    return Say("    the gate did not shut once the member had stepped out of it");
                if (held.Tick(Array.Empty<(Vector3, float, float)>(), null)) return Say("    a tick with nothing new said something had changed");

                // 4. A reset, then open walls: a wall column to stand on.
                held.Tell(WallsState.Down);
                // Down then Open leaves the walls standing open. A log-free wall column is read
                // from them for later use.
                held.Tell(WallsState.Open);
                var (cornerX, cornerZ) = Columns(camp, held.Standing!).First(c => !camp.Logs.Contains(c));
                var flat = new FlatField(Camp.GroundY);

                // 5. A member standing in the line is not laid on; laid anyway, the body is
                //    thrown up the wall; and while one stands there the wall waits.
                var round = new PartyWalls(PaybackWalls.Build(RingCells(40, (100, 100 + GapDegrees(40, 9))), 0, 0, 80, 5)!, (0, 0));
                // A second set of party walls, built from a radius-40 ring with a 9-voxel gap at
                // site (0, 0), stands on flat stone. Its first covered column within 50 gives a
                // spot in the line.
                round.Tell(WallsState.Open);
                var cell = ColumnsAround(round.Standing!, 0, 0, 50).First();
                var inTheLine = new Vector3(cell.X + 0.5f, 81.01f, cell.Z + 0.5f);
                if (round.Holds(3, inTheLine, width, height)) return Say("    the walls were laid on a member standing in their line");
                var buried = new Player();
                buried.TeleportTo(inTheLine);
                var risen = inTheLine.Y;
                for (var f = 0; f < 60; f++)
                {
                    // buried is stepped through the walls regardless, to show the lift: it must
                    // rise to within four voxels of the top. stood is stepped through them only
                    // while Holds allows and must stay within three voxels of the ground.
                    buried.Update(round.Over(flat), Dt, Vector3.Zero, false);
                    risen = MathF.Max(risen, buried.Position.Y);
                }
                if (risen < round.Standing!.MaxY - 4) return Say($"    a body laid inside a wall rose only to y {risen:F0} of {round.Standing!.MaxY} - the lift the rule guards against is not what it was written for");

                var stood = new Player();
                stood.TeleportTo(inTheLine);
                var raised = inTheLine.Y;
                for (var f = 0; f < 60; f++)
                {
                    stood.Update(round.Holds(3, stood.Position, width, height) ? round.Over(flat) : flat,
                        Dt, Vector3.Zero, false);
                    raised = MathF.Max(raised, stood.Position.Y);
                }
                if (raised > Camp.GroundY + 3) return Say($"    a member standing in the line as the walls went up was thrown up to y {raised:F0}");
                if (!round.Holds(3, new Vector3(0.5f, 81.01f, 0.5f), width, height))
                    return Say("    the walls were not laid on the member once they stood clear of them");

                // 6. With the gate shut: who is laid on, and where the net sets a member down.
                held.Tell(WallsState.Shut);
                held.Tick(Array.Empty<(Vector3, float, float)>(), null);
                var standing = camp.StartInside(camp.GateHeading + 1f, 20f);          // inside, on the ground
                var atGateway = camp.Beyond(camp.GateHeading, 10f);                   // outside, at the gateway
                var onLine = new Vector3(cornerX + 0.5f, 81.01f, cornerZ + 0.5f);     // on a wall column
                // Ids 9 and 10 trace the rule for the line. Member 9, first seen clear, stays laid
                // on when later found on the line. Member 10, first found on the line, is not laid
                // on. Forget then drops both records.
                if (!held.Holds(9, standing, width, height)) return Say("    the walls were not laid on a member standing clear of them");
                if (!held.Holds(9, onLine, width, height)) return Say("    the walls were taken off a member laid on, the moment their body was found on the line");
                if (held.Holds(10, onLine, width, height)) return Say("    the walls were laid on a member first found standing on the line");
                held.Forget(9);
                held.Forget(10);

                // Member 6 stood inside, so the net leaves it alone there and later sets it back
                // to that exact spot. Member 7 never stood inside and, with no host spot known,
                // lands within 1 m of the camp's middle. Once the host's spot is told through
                // Tick, member 8 lands exactly there.
                held.Holds(6, standing, width, height);
                if (held.Net(6, standing, true, out _)) return Say("    the net set a member back who was inside");
                held.Holds(7, atGateway, width, height);
                if (!held.Net(7, atGateway, true, out var atGate) || !held.Built!.Inside(atGate.X, atGate.Z) || WolfPack.FlatMetres(atGate, camp.MiddleAt) > 1f)
                    return Say("    a member who never stood inside and the host's spot unknown was not set down at the camp's middle");
                if (!held.Net(6, atGateway, true, out var back) || WolfPack.FlatMetres(back, standing) > 0.01f)
                    return Say("    a member found outside was not set back where they last stood inside");
                var beside = camp.StartInside(camp.GateHeading - 1f, 30f);
                held.Tick(Array.Empty<(Vector3, float, float)>(), beside);           // the host's spot, told
                held.Holds(8, atGateway, width, height);
                if (!held.Net(8, atGateway, true, out var seen) || WolfPack.FlatMetres(seen, beside) > 0.01f)
                    return Say("    a member who never stood inside was not set down beside the host");

                // 7. A reset (Down) takes the walls off everywhere and forgets what they held,
                //    once.
                if (!held.Tell(WallsState.Down) || held.Tell(WallsState.Down)) return Say("    a reset (Down) did not say once that it had changed things, and then nothing");
                // Tell answers whether anything changed: true for the first Down, false for the
                // second. After it nothing stands and no one is laid on. The members' world reads
                // air at a wall column at y 85, and the gate is open.
                if (held.Effective != WallsState.Down || held.Standing is not null || held.Holds(1, camp.StartInside(camp.GateHeading, 12f), width, height))
                    return Say("    after a reset the walls still stand over a member");
                if (over.GetBlock(cornerX, 85, cornerZ) != BlockType.Air) return Say("    after a reset the members' world still reads a wall");
                if (held.Built!.Walls.GateClosed) return Say("    after a reset the gate is left shut");
                // Walls back open must leave an outsider alone. Once shut they set member 6 back,
                // but to a spot at least 5 m from its old one, because the reset forgot it.
                held.Tell(WallsState.Open);
                held.Holds(6, atGateway, width, height);
                if (held.Effective != WallsState.Open || held.Net(6, atGateway, true, out _))
                    return Say("    the walls did not come back open after a reset - or the net acted on a member outside an open gate");
                held.Tell(WallsState.Shut);
                held.Tick(Array.Empty<(Vector3, float, float)>(), null);
                if (!held.Net(6, atGateway, true, out var again)) return Say("    after a reset the shut walls did not set a member outside back");
                if (WolfPack.FlatMetres(again, standing) < 5f) return Say("    a reset left a member's last spot remembered");
                // A second cycle: Down reports a change once, then not again.
                return held.Tell(WallsState.Down) && !held.Tell(WallsState.Down) || Say("    a second reset said it had changed things");
            });

        // G. THE WIRE OF THE PARTY'S WALLS: two ids, each one in the whole protocol and each
        // read by one side only; both round-trip; and the client's book keeps the word and
        // forgets it when the party's phase ends.
        failures += Check("G. the wire of the party's walls: ids 249 (the host's word, up) and 254 (the member's, down) are each one id in the whole protocol and each read by one side only; both messages round-trip, a state past the last reads as Down and a site is held to what a world could hold; the client's book keeps the server's word and forgets it when the party ends",
            () =>
            {
                // Every message's number, by reflection so a new message is counted the day it
                // is added.
                var numbered = new List<(string Name, byte Id)>();
                // Reflection gathers every public constant of type Msg declared in the
                // Belnozo.Online namespace, plus every Msg enum value. Ids 249 and 254 must each
                // appear exactly once across all of them.
                foreach (var type in typeof(GqMsg).Assembly.GetTypes().Where(t => t.Namespace == "Belnozo.Online"))
                    foreach (var field in type.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
                        if (field.FieldType == typeof(Msg) && field.IsLiteral)
                            numbered.Add(($"{type.Name}.{field.Name}", Convert.ToByte(field.GetRawConstantValue())));
                foreach (Msg m in Enum.GetValues(typeof(Msg))) numbered.Add(($"Msg.{m}", (byte)m));
                foreach (var id in new byte[] { 249, 254 })
                    if (numbered.Count(x => x.Id == id) != 1)
                        return Say($"    message id {id} is used {numbered.Count(x => x.Id == id)} times: {string.Join(", ", numbered.Where(x => x.Id == id).Select(x => x.Name))}");

                // Each of them is read by one side only, and each round-trips.
                if (!GqMsg.ForServer(GqMsg.HostWalls) || GqMsg.ForClient(GqMsg.HostWalls)
                    || !GqMsg.ForClient(GqMsg.Walls) || GqMsg.ForServer(GqMsg.Walls))
                    return Say("    the walls' messages are read by the wrong side");
                // Each state is written and read back. Write puts the message id first, and that
                // byte is read and compared before the body; the sites and state must then come
                // back as written.
                foreach (var state in Enum.GetValues<GqWallsState>())
                {
                    var pack = new LiteNetLib.Utils.NetDataWriter();
                    new GqHostWalls { State = state, SiteX = -3000, SiteZ = 4096 }.Write(pack);
                    var read = new LiteNetLib.Utils.NetDataReader(pack.CopyData());
                    if (read.GetByte() != (byte)GqMsg.HostWalls) return Say($"    the host's word {state} did not round-trip");
                    var told = GqHostWalls.Read(read);
                    if (told.SiteX != -3000 || told.SiteZ != 4096 || told.State != state) return Say($"    the host's word {state} did not round-trip");

                    var back = new LiteNetLib.Utils.NetDataWriter();
                    new GqWalls { State = state, SiteX = 7, SiteZ = -9 }.Write(back);
                    var readBack = new LiteNetLib.Utils.NetDataReader(back.CopyData());
                    if (readBack.GetByte() != (byte)GqMsg.Walls) return Say($"    the server's word {state} did not round-trip");
                    var word = GqWalls.Read(readBack);
                    if (word.SiteX != 7 || word.SiteZ != -9 || word.State != state) return Say($"    the server's word {state} did not round-trip");
                }

                // A state past the last reads as Down, and a site is held to what a world
                // could hold.
                var mystery = new LiteNetLib.Utils.NetDataWriter();
                // A hand-made host word: id 249, state byte 200, and the int extremes as the site.
                // Reading it must give Down and clamp the site to 50,000,000 and -50,000,000.
                mystery.Put((byte)249);
                mystery.Put((byte)200);                                        // a state nobody understands
                mystery.Put(int.MaxValue);
                mystery.Put(int.MinValue);                                     // a site past what a world holds
                var read2 = new LiteNetLib.Utils.NetDataReader(mystery.CopyData());
                read2.GetByte();
                var odd = GqHostWalls.Read(read2);
                if (odd.State != GqWallsState.Down || odd.SiteX != 50000000 || odd.SiteZ != -50000000)
                    return Say("    a state nobody understands did not read as Down, or a site past what a world holds was not held to it");

                // The client's book keeps the server's word and forgets it when the phase ends.
                var book = new RemoteGroupQuest();
                // The client's book keeps a Shut word received at time 1.0. A GqState with no role
                // at 2.0 clears it. The same bytes read again at 3.0 set it once more, and Clear
                // drops it.
                if (book.Walls is not null) return Say("    a new book has walls");
                var host = new LiteNetLib.Utils.NetDataWriter();
                new GqWalls { State = GqWallsState.Shut, SiteX = 3000, SiteZ = 3000 }.Write(host);
                var said = new LiteNetLib.Utils.NetDataReader(host.CopyData());
                var magicA = (Msg)said.GetByte();
                if (!RemoteGroupQuest.Handles(magicA)) return Say("    the client does not read the walls' message");
                book.Receive(magicA, said, 1.0);
                var have = book.Walls;
                if (have is not { State: GqWallsState.Shut, SiteX: 3000, SiteZ: 3000 })
                    return Say("    the book did not keep the server's word");
                var over = new LiteNetLib.Utils.NetDataWriter();
                new GqState { Role = GqRole.None }.Write(over);
                var overRead = new LiteNetLib.Utils.NetDataReader(over.CopyData());
                var magicB = (Msg)overRead.GetByte();
                book.Receive(magicB, overRead, 2.0);
                if (book.Walls is not null) return Say("    the party over, the book still holds walls");

                // The word taken again.
                var newget = new LiteNetLib.Utils.NetDataReader(host.CopyData());
                book.Receive((Msg)newget.GetByte(), newget, 3.0);
                if (book.Walls is null) return Say("    the book did not take the word a second time");
                book.Clear();
                return book.Walls is null || Say("    a book cleared still holds walls");
            });

        // G. THE HOST SAYS ITS WALLS when they change, and again every four seconds while they
        // stand (WallsWord).
        failures += Check("G. the host's word is said as the walls change - once each: up with the gate open, the gate shut, another camp, Down (a reset) - and, while they stand, again every four seconds (the server takes a word for the state it holds as nothing; one it could not act on - a camp its own world had not planned yet, an empty bucket of messages - is picked up at the next); Down is said once and never repeated; a session lost has said nothing",
            () =>
            {
                var word = new WallsWord();
                var camp = (3000, 3000);
                var other = (-4000, 500);
                // The repeat interval the trace below assumes, bounded to between 1 and 10
                // seconds.
                var every = 4.0;
                if (every < 1 || every > 10)
                    return Say($"    the walls that stand are said again every {every} s - too often or too seldom to be a heartbeat");
                // The trace: Down with nothing yet said is not due. Open is due at 1.0, not at
                // 1.016 or 4.99, and due again at 5.0. It is not due at 5.5, because the interval
                // counts from 5.0.
                if (word.Due(WallsState.Down, default, 0))
                    return Say("    a game that has said nothing said Down");

                // Going up: said once, at once.
                if (!word.Due(WallsState.Open, camp, 1) || word.Said != WallsState.Open || word.Site != camp)
                    return Say("    the walls going up were not said");

                // Standing ones again every four seconds, never sooner.
                if (word.Due(WallsState.Open, camp, 1.016) || word.Due(WallsState.Open, camp, 1.0 + every - 0.01))
                    return Say("    the same word was said again before the repeat was due");
                if (!word.Due(WallsState.Open, camp, 1.0 + every))
                    return Say("    the standing walls were not said again when the repeat was due");
                if (word.Due(WallsState.Open, camp, 1.0 + every + 0.5))
                    return Say("    the repeat did not count from the last word said");

                // The gate shutting, and another camp, said at once.
                var shutAt = 10.0;
                // A change of state or site is due at once, however soon it comes: Shut at 10.0,
                // another camp at 10.1, and Down at 10.2, which keeps the last site. Down is then
                // never due again across sixty seconds, while Open at 100 is.
                if (!word.Due(WallsState.Shut, camp, shutAt) || word.Said != WallsState.Shut)
                    return Say("    the gate shutting was not said at once");
                if (!word.Due(WallsState.Shut, other, shutAt + 0.1) || word.Site != other)
                    return Say("    another camp was not said at once");

                // A reset: Down at once, and never repeated.
                if (!word.Due(WallsState.Down, default, shutAt + 0.2) || word.Said != WallsState.Down || word.Site != other)
                    return Say("    a reset (Down) was not said at once, or forgot the camp it named (a Down names none)");
                for (var tenth = 1; tenth <= 600; tenth++)
                    if (word.Due(WallsState.Down, other, shutAt + 0.2 + tenth * 0.1))
                        return Say("    Down was said more than once");
                if (!word.Due(WallsState.Open, other, 100)) return Say("    the walls coming back after a reset were not said");

                // A session lost has said nothing.
                word.Forget();
                // Forget leaves Said at Down, so a Down right after it is not due while an Open is
                // due at once.
                return !word.Due(WallsState.Down, default, 101) && word.Said == WallsState.Down
                    && word.Due(WallsState.Open, other, 101) || Say("    a session lost had said something");
            });
        // Pins lines across the client's group-quest, party-walls, session and PAYBACK files and
        // four server files, under the same verbatim rule.
        failures += Check("G. the party's walls are wired: the host's game says its walls (down, open, shut, at its camp - once for each change, again every few seconds while they stand, and Down when its scene ends), a member's game wears the server's word built by the very function the host's are, PAYBACK's own walls first; the server reads the host's word only from a host in a PAYBACK scene, names a camp that really stands near it, on the token bucket - lays it over members' FRAMES alone (the world their body is stepped through), tells each member as they come in and as it changes, takes it off as they leave, and resets it once from any trigger",
            () =>
            {
                var session = ReadText("Core", "GameGroupQuests.cs");
                var partyWalls = ReadText("Core", "GamePartyWalls.cs");
                var lost = ReadText("Core", "GameOnlineSession.cs");
                var paybackGame = ReadText("Core", "Intro", "GamePayback.cs");
                var host = Path.Combine(Path.GetDirectoryName(root)!, "Belnozo.Server");
                // Reads a file from the server folder beside src/Belnozo, with LF line breaks like
                // ReadText.
                string Server(string file)
                    => File.ReadAllText(Path.Combine(host, file)).Replace("\r\n", "\n");

                return Pins(session,
                        ("TickPartyWalls(session, streaming);", "a game online never tells its party the walls or wears the server's"))
                    && Pins(partyWalls,
                        ("if (hosting && _payback is { Camp: { } camp } run && run.Wall.Standing is not null)",
                         "the host says its walls are up only while it hosts a scene and its own walls stand"),
                        ("state = run.Wall.GateShut ? WallsState.Shut : WallsState.Open;",
                         "the host does not say whether its gate is shut"),
                        ("if (!_wallsWord.Due(state, site, session.ClockNow)) return;",
                         "the host says the same thing every frame, or never says it again (WallsWord)"),
                        ("session.SendHostWalls(new GqHostWalls { State = (GqWallsState)(byte)state, SiteX = _wallsWord.Site.X, SiteZ = _wallsWord.Site.Z });",
                         "the host's word is not sent"),
                        ("if (session.Party is { Helping: true, Walls: { State: not GqWallsState.Down } told })",
                         "a game that is not a member wears the server's walls, or one that is does not"),
                        ("PaybackWalls.CampAt(_world.Generator.Features, site.Item1, site.Item2) is { } camp ? PaybackWalls.For(camp) : null",
                         "a member's walls are not built from the camp by the host's own function"),
                        ("built.Walls.GateClosed = told.State == GqWallsState.Shut;",
                         "a member's game does not shut the gate the server shut"),
                        ("_partyWalls = want;\n        WearTheWalls();",
                         "a member's walls are not handed to the world"))
                    && Pins(lost,
                        ("_partyWalls = null;   // PAYBACK'S WALLS in a party", "a session lost leaves its walls on the world"),
                        ("_wallsWord.Forget();", "a session lost leaves the host's word said"))
                    && Pins(paybackGame, ("private StoryWalls? _paybackWalls, _partyWalls;", "the world cannot wear PAYBACK's own and a party's"))
                    && Pins(Server("GameHost.cs"),
                        ("case GqMsg.HostWalls: OnGroupQuestMessage(s, GqMsg.HostWalls, reader); break;", "the host's word is never read"),
                        ("player.Update(GroundFor(s), dt, wish,", "a member's frames are not stepped through the walls' world"))
                    && Pins(Server("GameHost.GroupQuests.cs"),
                        ("case GqMsg.HostWalls: Parties.OnHostWalls(s, GqHostWalls.Read(reader)); break;", "the host's word does not reach the party"),
                        ("private IVoxelSource GroundFor(Session s) => Parties.WallsFor(s, _world.GroundOf(s));",
                         "a member's world is not the party's walls over the ground that is theirs (the shared world, or the camp burned down where their own story has it)"))
                    && Pins(Server("GroupQuests.Walls.cs"),
                        ("if (s.Story.Scene is not { Id: \"payback\" }) return;", "a host outside PAYBACK's scene may give the word"),
                        ("if (scene.Tokens < 1) return;", "the host's word is not on the token bucket"),
                        ("if (new Vector2(host.X - m.SiteX, host.Z - m.SiteZ).Length() > reach) return;", "a camp far from the host may be named"),
                        ("if (CampFor(m.SiteX, m.SiteZ) is not { } camp || PaybackWalls.For(camp) is not { } built) return;", "a place that is no camp may be named"),
                        ("return walls.Holds(s.NetId, body.Position, Player.Width, Player.Height) ? walls.Over(world) : world;", "the walls are laid on a body inside them, or on no one"),
                        ("if (!walls.Net(member.NetId, body.Position, body.OnGround, out var to)) continue;", "a member found outside the shut wall is not set back"),
                        ("if (changed || scene.WallsSent != walls.Effective) SendWalls(p, scene);", "the members are not told when the walls change"),
                        ("if (scene.Walls is { Standing: not null } walls) TellMemberWalls(member, walls);", "a member coming into the phase is not told the walls stand"),
                        ("if (walls.Effective != WallsState.Down) Send(member, new GqWalls { State = GqWallsState.Down", "a member leaving the phase is not told the walls are off"),
                        ("if (p.Scene is not { Walls: { } walls } scene || !walls.Tell(WallsState.Down)) return false;", "a reset is not once"))
                    && Pins(Server("GroupQuests.Scene.cs"),
                        ("WallsForNewcomer(scene, m);", "the phase's newcomer is not told"),
                        ("WallsForLeaver(p.Scene, m);", "the phase's leaver is not let go"),
                        ("TickWalls(p, p.Scene);", "the walls' tick is not run with the scene's"));
            });

        Console.WriteLine(failures == 0 ? "All payback walls checks passed." : $"{failures} payback walls check(s) FAILED.");
        return failures;
    }

    /// <summary>Every column the walls cover within the camp's bounds.</summary>
    private static List<(int X, int Z)> Columns(Camp camp, StoryWalls walls)
    {
        // Scans the camp's bounds box, thirty voxels past the logs on each side, for covered
        // columns. Whether gateway cells count depends on the current GateClosed.
        var (minX, maxX, minZ, maxZ) = Bounds(camp);
        var columns = new List<(int X, int Z)>();
        for (var z = minZ; z <= maxZ; z++)
            for (var x = minX; x <= maxX; x++)
                if (walls.CoversColumn(x, z)) columns.Add((x, z));
        return columns;
    }

    /// <summary>A ring's cells: every voxel of the circle outside the open spans.</summary>
    private static List<(int X, int Z)> RingCells(double radius, params (double From, double To)[] open)
    {
        // Samples 4000 angles in 0.09° steps and rounds each point to a cell; the set drops
        // repeats. On radius 40 each step is about 0.063 voxels of arc. Open spans are in degrees
        // from +X toward +Z, with From inclusive and To exclusive.
        var cells = new HashSet<(int X, int Z)>();
        for (var i = 0; i < 4000; i++)
        {
            var deg = i * 360.0 / 4000;
            if (open.Any(o => deg >= o.From && deg < o.To)) continue;
            cells.Add(((int)Math.Round(radius * Math.Cos(deg * Math.PI / 180)),
                       (int)Math.Round(radius * Math.Sin(deg * Math.PI / 180))));
        }
        return cells.ToList();
    }

    /// <summary>The span a gap of <paramref name="voxels"/> leaves on a ring of <paramref name="radius"/> voxels, degrees.</summary>
    private static double GapDegrees(double radius, double voxels) => voxels / radius * 180 / Math.PI;

    /// <summary>Every column the walls cover within a square round a point.</summary>
    private static List<(int X, int Z)> ColumnsAround(StoryWalls walls, int cx, int cz, int radius)
    {
        var columns = new List<(int X, int Z)>();
        for (var z = cz - radius; z <= cz + radius; z++)
            for (var x = cx - radius; x <= cx + radius; x++)
                if (walls.CoversColumn(x, z)) columns.Add((x, z));
        return columns;
    }

    /// <summary>
    /// A square neighbourhood: a column within `within` on both axes counts, so `within` 1 covers
    /// the nine cells round (x, z).
    /// </summary>
    private static bool Near(List<(int X, int Z)> columns, int x, int z, int within)
        => columns.Any(c => Math.Abs(c.X - x) <= within && Math.Abs(c.Z - z) <= within);

    /// <summary>
    /// The logs' extent widened by thirty voxels each way. Flood treats this box's edge as outside,
    /// and Columns scans the box.
    /// </summary>
    private static (int MinX, int MaxX, int MinZ, int MaxZ) Bounds(Camp camp)
        => (camp.Logs.Min(c => c.X) - 30, camp.Logs.Max(c => c.X) + 30,
            camp.Logs.Min(c => c.Z) - 30, camp.Logs.Max(c => c.Z) + 30);

    /// <summary>
    /// The columns reachable from a column without crossing the walls, counted cell by cell
    /// (diagonals too when asked) - `Leaks` once the flood reaches the edge of the box.
    /// </summary>
    private static (int Open, bool Leaks) Flood(int x, int z, StoryWalls walls,
                                                int minX, int maxX, int minZ, int maxZ, bool diagonals)
    {
        // Breadth-first from the start cell, which is counted but never tested against the walls.
        // A dequeued cell on or past the box edge sets Leaks. Neighbours beyond the box are never
        // queued, so the flood stays finite, and covered columns block it. Open counts every cell
        // reached, start included.
        var open = new HashSet<(int X, int Z)> { (x, z) };
        var front = new Queue<(int X, int Z)>();
        front.Enqueue((x, z));
        var leaks = false;
        while (front.Count > 0)
        {
            var (cx, cz) = front.Dequeue();
            if (cx <= minX || cx >= maxX || cz <= minZ || cz >= maxZ) leaks = true;
            for (var dz = -1; dz <= 1; dz++)
                for (var dx = -1; dx <= 1; dx++)
                {
                    if (dx == 0 && dz == 0) continue;
                    if (!diagonals && dx != 0 && dz != 0) continue;
                    var nx = cx + dx;
                    var nz = cz + dz;
                    if (nx < minX || nx > maxX || nz < minZ || nz > maxZ) continue;
                    if (walls.CoversColumn(nx, nz)) continue;
                    if (open.Add((nx, nz))) front.Enqueue((nx, nz));
                }
        }
        return (open.Count, leaks);
    }

    /// <summary>
    /// Whether a captain thrown from <paramref name="start"/> ends up outside the camp at any
    /// moment of the flight, stepped through the camp's world or the one given.
    /// </summary>
    private static bool Escapes(Camp camp, Vector3 start, Action<Player> launch, out Vector3 where,
                                IVoxelSource? stepsThrough = null)
    {
        // Steps through the given source when there is one, but always judges "outside" by the
        // camp's walls, so the party checks can step through the server's plain world.
        var through = stepsThrough ?? camp.World;
        var captain = new Player();
        captain.TeleportTo(start);
        // Five frames settle the body onto the ground, then come the launch and 200 frames, about
        // 3.3 seconds of flight. where keeps the first position found outside, and any outside
        // frame makes the answer true.
        for (var f = 0; f < 5; f++) captain.Update(through, Dt, Vector3.Zero, false); // settle
        launch(captain);
        where = default;
        var out_ = false;
        for (var f = 0; f < 200; f++)
        {
            captain.Update(through, Dt, Vector3.Zero, false);
            if (camp.Walls.StrayOf(captain.Position.X, captain.Position.Z, true, null) != Stray.None)
            {
                if (!out_) where = captain.Position;
                out_ = true;
            }
        }
        return out_;
    }

    /// <summary>
    /// Whether a creature of the given kind, leaping (or super leaping) from inside the camp
    /// toward a spot outside it, is outside the camp at any moment of the leap.
    /// </summary>
    private static bool Leaps(Camp camp, MobKind kind, Vector3 start, Vector3 spot, bool super, out Vector3 where)
    {
        var captain = new Player();
        // The captain is put 4000 voxels away. The creature settles for five frames, leaps, and is
        // watched for three seconds.
        captain.TeleportTo(new Vector3(start.X + 4000, Camp.GroundY + 1.01f, start.Z));   // out of the way
        var creature = new Mob(kind, start, 1, new Random(61)) { Scripted = true };
        for (var f = 0; f < 5; f++) creature.Update(camp.World, Dt, captain, true); // settle
        if (super) creature.SuperLeap(spot); else creature.LeapToward(spot);
        where = default;
        var out_ = false;
        for (var f = 0; f < 180; f++)
        {
            creature.Update(camp.World, Dt, captain, true);
            if (camp.Walls.StrayOf(creature.Feet.X, creature.Feet.Z, true, null) != Stray.None)
            {
                if (!out_) where = creature.Feet;
                out_ = true;
            }
        }
        return out_;
    }

    /// <summary>The captain walks in from beyond the gateway to the camp's middle.</summary>
    private static bool WalkIn(Camp camp, Player captain)
    {
        // The same waypoints as the chief's walk in: six voxels past the gateway, the gateway's
        // middle, then the camp's middle. Legs advance within 1.5 m, and the walk stops within 3 m
        // of the middle or after 25 seconds. Only the final position inside or out decides the
        // answer.
        var route = new[] { camp.Beyond(camp.GateHeading, 6f), camp.GateMiddle, camp.MiddleAt };
        var leg = 0;
        for (var f = 0; f < 1500; f++)
        {
            if (leg < route.Length - 1 && WolfPack.FlatMetres(captain.Position, route[leg]) < 1.5f) leg++;
            captain.Update(camp.World, Dt, camp.WalkTo(captain.Position, route[leg]), false, true);
            if (leg == route.Length - 1 && WolfPack.FlatMetres(captain.Position, camp.MiddleAt) < 3f) break;
        }
        return camp.Walls.Inside(captain.Position.X, captain.Position.Z);
    }

    /// <summary>Keeps the camp one frame at a stage, and lays what the keeper answers over the camp's world.</summary>
    private static StoryWalls? Keep(Camp camp, PaybackWallKeeper keeper, PaybackStage stage,
                                    bool alive, Player captain, List<Mob> mobs,
                                    (float X, float Z, float Radius)? ring = default)
    {
        // The keeper's answer is laid straight onto the camp's Field, so a null answer lifts the
        // walls. The mob list is passed both as a list and through a function returning it.
        var walls = keeper.Keep(Dt, stage, alive, camp.Feature, captain, true,
                                camp.World, mobs, () => mobs, ring, v => v);
        camp.World.Walls = walls;
        return walls;
    }

    /// <summary>A whole frame: the keeper, then every creature, then the captain.</summary>
    private static void Frame(Camp camp, PaybackWallKeeper keeper, PaybackStage stage, Player captain,
                              List<Mob> mobs, (float X, float Z, float Radius)? ring = null, Vector3 wish = default,
                              bool sprint = false, bool jump = false)
    {
        // The keeper runs first, so creatures and captain move against this frame's walls. ToArray
        // iterates a copy of the mob list.
        Keep(camp, keeper, stage, true, captain, mobs, ring);
        foreach (var mob in mobs.ToArray()) mob.Update(camp.World, Dt, captain, true);
        captain.Update(camp.World, Dt, wish, jump, sprint);
    }

    /// <summary>
    /// Runs an act and returns what it printed; a throw is handed back as the failure.
    /// </summary>
    private static string Captured(Action act, out string? failure)
    {
        // Redirects Console.Out to a buffer and restores it in finally, even on a throw. An
        // InvalidOperationException comes back as its bare message; any other exception brings its
        // type and stack.
        var echo = Console.Out;
        var captured = new StringWriter();
        Console.SetOut(captured);
        failure = null;
        try { act(); }
        catch (Exception e) { failure = e is InvalidOperationException ? e.Message : $"{e.GetType().Name}: {e.Message}\n{e.StackTrace}"; }
        finally { Console.SetOut(echo); }
        return captured.ToString();
    }

    private static bool Pins(string source, params (string Symbol, string Failure)[] pins)
    {
        // An ordinal substring test per snippet. The first snippet missing prints its reason
        // together with the snippet and stops.
        foreach (var (symbol, failure) in pins)
            if (!source.Contains(symbol, StringComparison.Ordinal))
                return Say($"    {failure} ({symbol})");
        return true;
    }

    private static string SourceRoot()
    {
        // Climbs from the running binary's folder until one holds Belnozo.slnx. If none does, it
        // falls back to "." for the root.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "Belnozo.slnx"))) dir = dir.Parent;
        return Path.Combine(dir?.FullName ?? ".", "src", "Belnozo");
    }

    private static bool Say(string why)
    {
        Console.WriteLine(why);
        return false;
    }

    private static int Check(string name, Func<bool> test)
    {
        // A thrown exception fails the check and prints its type, message and stack. The pass or
        // FAIL line is printed after any reasons the check printed.
        bool passed;
        try
        {
            passed = test();
        }
        catch (Exception e)
        {
            Console.WriteLine($"    threw {e.GetType().Name}: {e.Message}\n{e.StackTrace}");
            passed = false;
        }
        Console.WriteLine("  " + (passed ? "pass" : "FAIL") + "  " + name);
        return passed ? 0 : 1;
    }

    /// <summary>What the keeper holds, at a glance.</summary>
    private readonly record struct WallsSnap(bool Laid, bool GateClosed, bool GateShut, bool CaptainKnown, int Remembered, int Strays);

    /// <summary>The keeper's state as one snapshot: the walls standing, their gate, the keeper's
    /// gate, the captain's last spot inside, the spots it remembers and the strays it put back.</summary>
    private static WallsSnap Snap(PaybackWallKeeper keeper) => new(
        keeper.Standing != null, keeper.Standing?.GateClosed ?? false, keeper.GateShut,
        keeper.CaptainInside != null, keeper.LastInside.Count, keeper.Strays);

    /// <summary>
    /// Stone at and below ground, air above, with every cell loaded. The party checks step bodies
    /// over it, with or without walls laid on top.
    /// </summary>
    private sealed class FlatField(int ground) : IVoxelSource
    {
        public BlockType GetBlock(int wx, int wy, int wz) => wy > ground ? BlockType.Air : BlockType.Stone;
        public bool IsLoaded(int wx, int wy, int wz) => true;
    }

    /// <summary>
    /// A camp's world: stone up to the ground, the site's own blocks on it, whatever the
    /// checks fill in, and the walls laid over it all.
    /// </summary>
    private sealed class Field : IVoxelSource
    {
        private readonly int _ground;

        public StoryWalls? Walls { get; set; }

        /// <summary>
        /// An overlay of non-air cells keyed by world position. Above ground, any cell not in it
        /// reads as air.
        /// </summary>
        private readonly Dictionary<(int, int, int), BlockType> _blocks = [];

        public Field(PoiFeature site, int ground)
        {
            _ground = ground;
            // Each blueprint block goes at the site's X and Z plus its offset, and at ground + 1 +
            // its Y, the same stacking the height check counts logs from.
            foreach (var cell in site.Blueprint.Blocks)
                if (cell.Block != BlockType.Air)
                    _blocks[(site.SiteX + cell.X, ground + 1 + cell.Y, site.SiteZ + cell.Z)] = cell.Block;
        }

        public void Fill(int x, int z, int radius, int tall)
        {
            // Fills stone from ground + 1 up to ground + tall in a square of side 2 × radius + 1.
            // Radius 3 and tall 12 fill 7 × 7 × 12 = 588 cells.
            for (var dx = -radius; dx <= radius; dx++)
                for (var dz = -radius; dz <= radius; dz++)
                    for (var y = _ground + 1; y <= _ground + tall; y++)
                        _blocks[(x + dx, y, z + dz)] = BlockType.Stone;
        }

        public void Clear(int x, int z, int radius, int tall)
        {
            // Removes every key in the same box, whatever put it there.
            for (var dx = -radius; dx <= radius; dx++)
                for (var dz = -radius; dz <= radius; dz++)
                    for (var y = _ground + 1; y <= _ground + tall; y++)
                        _blocks.Remove((x + dx, y, z + dz));
        }

        public BlockType GetBlock(int wx, int wy, int wz)
        {
            // Any cell at or below ground is stone, whatever the overlay holds. The result then
            // passes through StoryWalls.Read, which returns it unchanged when Walls is null.
            var local = wy <= _ground ? BlockType.Stone
                      : _blocks.GetValueOrDefault((wx, wy, wz), BlockType.Air);
            return StoryWalls.Read(Walls, local, wx, wy, wz);
        }

        public bool IsLoaded(int wx, int wy, int wz) => true;
    }

    /// <summary>
    /// A camp the captain can stand in: Blackstake Hold at a site, its walls and the world
    /// over it. Built once per site.
    /// </summary>
    private sealed class Camp
    {
        /// <summary>
        /// The top stone layer. Bodies stand at GroundY + 1, and spots are set a hundredth or a
        /// twentieth above that.
        /// </summary>
        public const int GroundY = 80;

        /// <summary>
        /// One Camp per site for the whole process. The shared StoryWalls, Field and fill persist
        /// between checks unless At resets them.
        /// </summary>
        private static readonly Dictionary<(int SiteX, int SiteZ), Camp> Made = [];

        public readonly PoiBlueprint Hold;
        public readonly PoiFeature Feature;
        public readonly PaybackWalls Walls;
        public readonly Field World;
        public readonly HashSet<(int X, int Z)> Logs;
        public readonly int SiteX, SiteZ;

        /// <summary>The camp's arena ring at this site.</summary>
        public readonly (float X, float Z, float Radius) Ring;

        /// <summary>The way from the camp's middle to the gateway, horizontal.</summary>
        public readonly float GateHeading;

        /// <summary>The side of the gateway that is the camp's, along Z.</summary>
        public readonly float InwardZ;

        public static Camp At(int siteX, int siteZ)
        {
            // Returns the cached camp with the walls lifted, which also opens the gate, and with
            // any fill lifted.
            if (!Made.TryGetValue((siteX, siteZ), out var camp)) Made[(siteX, siteZ)] = camp = new Camp(siteX, siteZ);
            camp.Lay(laid: false);           // nothing of the last check's walls left laid
            camp.Fill(default, 0, 0);        // and no filled ground left over from it
            return camp;
        }

        private Camp(int siteX, int siteZ)
        {
            // Builds the Hold feature at GroundY using the shared terrain generator, which is
            // created on first use. For must return walls, or the constructor throws.
            Hold = PaybackWallsSelfTest.Pois().Find("poi_blackstake_hold")
                   ?? throw new InvalidOperationException("no Blackstake Hold");
            SiteX = siteX;
            SiteZ = siteZ;
            Feature = new PoiFeature(Hold, siteX, siteZ, GroundY,
                PaybackWallsSelfTest._terrain ??= new TerrainGenerator(12));
            Walls = PaybackWalls.For(Feature)
                    ?? throw new InvalidOperationException("the shipped camp is given no walls");
            World = new Field(Feature, GroundY);

            // The horizontal cells of the hold's non-air blocks, moved to the site.
            Logs = [.. Hold.Blocks.Where(c => c.Block != BlockType.Air).Select(c => (siteX + c.X, siteZ + c.Z))];

            var gate = Walls.GateCells[Walls.GateCells.Count / 2];
            // GateHeading is the angle from the walls' middle to the centre of the gateway's
            // middle cell. InwardZ picks the Z direction back into the camp: a gate 20 voxels
            // toward −Z gives a heading of −π/2 and a sine of −1, so inward is +1.
            GateHeading = MathF.Atan2(gate.Z + 0.5f - Walls.Middle.Y, gate.X + 0.5f - Walls.Middle.X);
            InwardZ = MathF.Sin(GateHeading) < 0 ? 1f : -1f;

            // The arena ring as the run lays it, with the hiding place on its edge.
            var cells = Hold.Blocks.Select(c => (c.X, c.Z)).Concat(Hold.Walls.Select(c => (c.X, c.Z)));
            // The ring is built from the hold's block and wall cells, with the hiding place from
            // HidingPlace passed as an extra point.
            var muster = new Vector3(siteX + 0.5f, GroundY, siteZ + 0.5f);
            Vector2? whereTheCaptainIs = Hold.Gates.Count > 0 ? new Vector2(Hold.Gates[0].X, Hold.Gates[0].Z) : null;
            var (hiding, _, _) = Payback.HidingPlace(muster, whereTheCaptainIs, null);
            Ring = Payback.ArenaRing(cells, siteX, siteZ, Hold.Reach(), [(hiding.X, hiding.Z)]);
        }

        /// <summary>Lays the walls over the camp's world, or takes them off; the gate shut or open.</summary>
        public void Lay(bool laid, bool gateShut = true)
        {
            // The gate is shut only when the walls are laid and gateShut asks for it, so
            // Lay(false) always leaves the shared walls open.
            Walls.Walls.GateClosed = laid && gateShut;
            World.Walls = laid ? Walls.Walls : null;
        }

        /// <summary>The camp's middle, at a stand's height.</summary>
        public Vector3 MiddleAt => new(Walls.Middle.X, GroundY + 1.05f, Walls.Middle.Y);

        /// <summary>The gateway's middle cell, at a stand's height.</summary>
        public Vector3 GateMiddle
        {
            get { var cell = Walls.GateCells[Walls.GateCells.Count / 2]; return new Vector3(cell.X + 0.5f, GroundY + 1.05f, cell.Z + 0.5f); }
        }

        /// <summary>How far from the camp's middle the wall or a log stands along <paramref name="heading"/> (the gate counted shut).</summary>
        public float WallAlong(float heading)
        {
            var w = Walls.Walls;
            // Shuts the gate for the scan, so a heading through the gateway stops at it, and
            // restores the flag in finally. It steps outward a quarter voxel at a time from 1 to
            // 400 and returns the first distance whose cell is a wall column or a log, or 400 if
            // there is none.
            var closed = w.GateClosed;
            w.GateClosed = true;
            try
            {
                for (var d = 1f; d < 400f; d += 0.25f)
                {
                    var cx = (int)MathF.Floor(Walls.Middle.X + MathF.Cos(heading) * d);
                    var cz = (int)MathF.Floor(Walls.Middle.Y + MathF.Sin(heading) * d);
                    if (w.CoversColumn(cx, cz) || Logs.Contains((cx, cz))) return d;
                }
                return 400f;
            }
            finally { w.GateClosed = closed; }
        }

        public Vector3 StartInside(float heading, float voxelsIn)
        {
            // Places the spot along the same ray, voxelsIn short of the first wall or log, at
            // GroundY + 1.01. Beyond adds voxelsOut instead, placing the spot past it.
            var d = WallAlong(heading) - voxelsIn;
            return new Vector3(Walls.Middle.X + MathF.Cos(heading) * d, GroundY + 1.01f,
                               Walls.Middle.Y + MathF.Sin(heading) * d);
        }

        public Vector3 Beyond(float heading, float voxelsOut)
        {
            var d = WallAlong(heading) + voxelsOut;
            return new Vector3(Walls.Middle.X + MathF.Cos(heading) * d, GroundY + 1.01f,
                               Walls.Middle.Y + MathF.Sin(heading) * d);
        }

        /// <summary>A run toward a point on the ground.</summary>
        public Vector3 WalkTo(Vector3 from, Vector3 to)
        {
            var direction = new Vector3(to.X - from.X, 0, to.Z - from.Z);
            // Returns a horizontal unit direction, or zero within 0.1 voxel of the target (squared
            // length under 0.01), so Normalize never sees a zero vector.
            return direction.LengthSquared() < 0.01f ? Vector3.Zero : Vector3.Normalize(direction);
        }

        /// <summary>
        /// Only one fill is tracked at a time, so Fill can lift it later.
        /// </summary>
        private (int X, int Z, int Radius, int Tall)? _filled;

        /// <summary>
        /// A block of stone on the ground round a spot; `radius` 0 lifts it. The previous one
        /// is taken off first.
        /// </summary>
        public void Fill(Vector3 at, int radius, int tall)
        {
            // Clears the previous block first; a radius of 0 or less only clears. The spot is
            // floored to its cell.
            if (_filled is { } filled)
                World.Clear(filled.X, filled.Z, filled.Radius, filled.Tall);
            _filled = null;
            if (radius <= 0) return;

            var x = (int)MathF.Floor(at.X);
            var z = (int)MathF.Floor(at.Z);
            World.Fill(x, z, radius, tall);
            _filled = (x, z, radius, tall);
        }

        /// <summary>A body stands clear where it stands: the cells it occupies read open and the ground at its feet reads solid.</summary>
        public bool StandsClear(Vector3 feet, float width, float height)
        {
            // Every cell the box touches, from the feet's level up to the head's and across its
            // width on X and Z, must not be solid, and the cell just under the feet must be solid.
            // Laid walls read as Clip here, which counts as solid.
            var half = width / 2;
            for (var y = (int)MathF.Floor(feet.Y); y <= (int)MathF.Floor(feet.Y + height); y++)
                for (var z = (int)MathF.Floor(feet.Z - half); z <= (int)MathF.Floor(feet.Z + half); z++)
                    for (var x = (int)MathF.Floor(feet.X - half); x <= (int)MathF.Floor(feet.X + half); x++)
                        if (Blocks.IsSolid(World.GetBlock(x, y, z))) return false;
            return Blocks.IsSolid(World.GetBlock((int)MathF.Floor(feet.X), (int)MathF.Floor(feet.Y - 0.1f), (int)MathF.Floor(feet.Z)));
        }
    }
}
