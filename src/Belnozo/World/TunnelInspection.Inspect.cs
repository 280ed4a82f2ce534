using System.Collections.Concurrent;
using System.Numerics;
using Belnozo.Core;
using Belnozo.World.Features;

namespace Belnozo.World;

/// <summary>
/// One bore inspected in a world: whether it is sealed from the rock's own air, clear inside, floored,
/// lined and faced at both mouths, how thick the rock over it runs, how its torches light it, and -
/// when asked - whether a body can walk it both ways.
/// </summary>
public static partial class TunnelInspection
{
    /// <summary>The clear height a body needs over a column to step up onto it: its own height and
    /// the step it climbs.</summary>
    public static readonly int StepHeadroom = (int)MathF.Ceiling(Player.Height + Player.StepHeight);

    /// <summary>How many notes of each kind a report keeps.</summary>
    private const int NotesPerKind = 8;

    /// <summary>What one inspection found.</summary>
    public sealed class Report
    {
        public int Columns { get; internal set; }
        public int OpenFaces { get; internal set; }
        public int Holes { get; internal set; }
        public int WallGaps { get; internal set; }
        public int Blocked { get; internal set; }
        public int LowHeadroom { get; internal set; }
        public int PortalIssues { get; internal set; }
        public int ThinnestRoof { get; internal set; } = int.MaxValue;
        public int Torches { get; internal set; }
        public float DarkestGap { get; internal set; }
        public int DimmestLight { get; internal set; } = LightField.Max;
        public bool Walked { get; internal set; }
        public bool WalkIn { get; internal set; }
        public bool WalkOut { get; internal set; }
        public bool FeetRose { get; internal set; }
        public bool RoadRuns { get; internal set; }
        public bool CarSized { get; internal set; }
        public List<string> Notes { get; } = new();

        /// <summary>Sealed, clear, floored, lined and faced, its road through it, car-sized, and
        /// walked both ways when it was walked.</summary>
        public bool Sound => Faults().Count == 0;

        /// <summary>Each thing wrong with the bore, one line each.</summary>
        public List<string> Faults()
        {
            var faults = new List<string>();
            if (OpenFaces > 0) faults.Add($"{OpenFaces} open face(s): the bore's air meets air that is not its own");
            if (Holes > 0) faults.Add($"{Holes} hole(s) in the floor");
            if (WallGaps > 0) faults.Add($"{WallGaps} gap(s) in the lining");
            if (Blocked > 0) faults.Add($"{Blocked} solid voxel(s) inside the clearance");
            if (LowHeadroom > 0) faults.Add($"{LowHeadroom} column(s) with under {StepHeadroom} clear");
            if (PortalIssues > 0) faults.Add($"{PortalIssues} portal facade issue(s)");
            if (!RoadRuns) faults.Add("no road runs through the bore");
            if (!CarSized) faults.Add("the carriageway is not car-sized all through");
            if (Walked && !WalkIn) faults.Add("a body walking in from the entry could not walk it to the exit");
            if (Walked && !WalkOut) faults.Add("a body walking back from the exit could not get through to the entry");
            if (Walked && FeetRose) faults.Add("the walker's feet rose off the bore's floor");
            return faults;
        }

        internal void Note(string kind, string text)
        {
            if (Notes.Count(n => n.StartsWith(kind, StringComparison.Ordinal)) < NotesPerKind) Notes.Add(text);
        }
    }

    /// <summary>
    /// A world of the sampler's ground alone with the features stamped over it in order, chunk by
    /// chunk as the world stamps them, each chunk made the first time it is read.
    /// </summary>
    public sealed class SyntheticWorld(ITerrainSampler ground, IReadOnlyList<WorldFeature> features) : IVoxelSource
    {
        private readonly ConcurrentDictionary<ChunkPos, Chunk> _chunks = new();

        public BlockType GetBlock(int wx, int wy, int wz)
        {
            if (wy < 0) return BlockType.Stone;
            var pos = new ChunkPos(VoxelWorld.FloorDiv(wx, Chunk.Size), VoxelWorld.FloorDiv(wy, Chunk.Size), VoxelWorld.FloorDiv(wz, Chunk.Size));
            var chunk = _chunks.GetOrAdd(pos, Make);
            return chunk.Get(wx - chunk.OriginX, wy - chunk.OriginY, wz - chunk.OriginZ);
        }

        public bool IsLoaded(int wx, int wy, int wz) => true;

        private Chunk Make(ChunkPos pos)
        {
            var chunk = new Chunk(pos);
            for (int z = 0; z < Chunk.Size; z++)
                for (int x = 0; x < Chunk.Size; x++)
                {
                    int height = ground.NaturalHeight(chunk.OriginX + x, chunk.OriginZ + z);
                    for (int y = 0; y < Chunk.Size; y++)
                    {
                        int wy = chunk.OriginY + y;
                        var block = wy == 0 ? BlockType.Basalt
                            : wy <= height ? BlockType.Stone
                            : wy <= ground.SeaLevel ? BlockType.Water
                            : BlockType.Air;
                        if (block != BlockType.Air) chunk.Raw[Chunk.Index(x, y, z)] = block;
                    }
                }
            var area = new RectI(chunk.OriginX, chunk.OriginZ, chunk.OriginX + Chunk.Size - 1, chunk.OriginZ + Chunk.Size - 1);
            foreach (var feature in features)
                if (feature.Bounds.Overlaps(area)) feature.Stamp(chunk);
            chunk.MarkGenerated();
            return chunk;
        }
    }

    /// <summary>
    /// Inspect <paramref name="bore"/> as <paramref name="world"/> holds it: every column it owns,
    /// its two facades, its torches, the road among <paramref name="roads"/> that runs through it,
    /// and - with <paramref name="walk"/> - a body walked through it each way.
    /// </summary>
    public static Report Inspect(IVoxelSource world, TunnelBore bore, IReadOnlyList<RoadFeature> roads, bool walk)
    {
        var report = new Report();
        float inner = TunnelFeature.WallClear - TunnelFeature.Lining;
        int liningTop = TunnelFeature.ClearHeight + 1;
        var torchCells = new HashSet<(int, int, int)>();
        foreach (var (x, y, z, _) in bore.Torches) { torchCells.Add((x, y, z)); torchCells.Add((x, y + 1, z)); }

        // The bore's own air: every clearance cell of every column it owns.
        var own = new HashSet<(int, int, int)>();
        var columns = new List<(int X, int Z, int Floor, float Across, int Clear)>();
        var box = bore.Bounds;
        for (int wz = box.MinZ; wz <= box.MaxZ; wz++)
            for (int wx = box.MinX; wx <= box.MaxX; wx++)
            {
                if (!bore.Nearest(wx, wz, out var across, out _, out var floorY, out var beyond) || beyond) continue;
                if (MathF.Abs(across) > TunnelFeature.WallClear) continue;
                int floor = (int)MathF.Round(floorY);
                int clear = TunnelFeature.ClearAt(across);
                columns.Add((wx, wz, floor, across, clear));
                if (MathF.Abs(across) <= inner)
                    for (int y = floor + 1; y <= floor + clear; y++) own.Add((wx, y, wz));
            }

        foreach (var (wx, wz, floor, across, clear) in columns)
        {
            if (MathF.Abs(across) > inner)
            {
                // The lining at the walls, from under the floor to its top.
                for (int y = floor - 1; y <= floor + liningTop; y++)
                    if (!Blocks.IsSolid(world.GetBlock(wx, y, wz)))
                    {
                        report.WallGaps++;
                        report.Note("wall gap", $"wall gap at ({wx},{y},{wz})");
                    }
                continue;
            }
            report.Columns++;
            if (!Blocks.IsSolid(world.GetBlock(wx, floor, wz)))
            {
                report.Holes++;
                report.Note("hole", $"hole in the floor at ({wx},{floor},{wz})");
            }
            int open = 0;
            for (int y = floor + 1; y <= floor + clear; y++)
            {
                if (Blocks.IsSolid(world.GetBlock(wx, y, wz)))
                {
                    if (torchCells.Contains((wx, y, wz))) continue;
                    report.Blocked++;
                    report.Note("blocked", $"blocked at ({wx},{y},{wz})");
                    continue;
                }
                if (open == y - floor - 1) open++;
                // Air beside the bore's own that is not its own is the rock's air reaching in.
                foreach (var (dx, dy, dz) in Neighbours)
                {
                    var next = (wx + dx, y + dy, wz + dz);
                    if (own.Contains(next)) continue;
                    if (!bore.Nearest(next.Item1, next.Item3, out _, out _, out _, out var past) || past) continue;
                    if (Blocks.IsSolid(world.GetBlock(next.Item1, next.Item2, next.Item3))) continue;
                    report.OpenFaces++;
                    report.Note("open face", $"open face at ({wx},{y},{wz}) toward ({next.Item1},{next.Item2},{next.Item3})");
                }
            }
            if (MathF.Abs(across) <= TunnelFeature.CarriagewayHalfWidth && open < StepHeadroom)
            {
                report.LowHeadroom++;
                report.Note("low headroom", $"low headroom at ({wx},{wz}): {open} clear");
            }
            // The lining over the arch, then the rock over it to the ground.
            for (int y = floor + clear + 1; y <= floor + liningTop; y++)
                if (!Blocks.IsSolid(world.GetBlock(wx, y, wz)))
                {
                    report.WallGaps++;
                    report.Note("wall gap", $"wall gap in the crown at ({wx},{y},{wz})");
                }
            int roof = 0;
            for (int y = floor + clear + 1; y < floor + clear + 1 + 64 && Blocks.IsSolid(world.GetBlock(wx, y, wz)); y++) roof++;
            report.ThinnestRoof = Math.Min(report.ThinnestRoof, roof);
        }
        if (report.ThinnestRoof == int.MaxValue) report.ThinnestRoof = 0;

        InspectPortals(world, bore, report, torchCells);
        InspectLight(world, bore, report);
        report.RoadRuns = roads.Any(r => r.Bores.Any(b => b.Key == bore.Key));
        // A car needs the carriageway's width clear to a body's headroom all through.
        report.CarSized = TunnelFeature.ClearAt(TunnelFeature.CarriagewayHalfWidth) >= StepHeadroom && report.LowHeadroom == 0 && report.Blocked == 0;
        if (walk)
        {
            report.Walked = true;
            bool roseIn, roseOut;
            report.WalkIn = WalkThrough(world, bore, forward: true, out roseIn);
            report.WalkOut = WalkThrough(world, bore, forward: false, out roseOut);
            report.FeetRose = roseIn || roseOut;
        }
        return report;
    }

    private static readonly (int, int, int)[] Neighbours = [(1, 0, 0), (-1, 0, 0), (0, 1, 0), (0, -1, 0), (0, 0, 1), (0, 0, -1)];

    /// <summary>Every facade cell the world holds other than the masonry the facade lays there; a
    /// torch standing in the aperture is the bore's own.</summary>
    private static void InspectPortals(IVoxelSource world, TunnelBore bore, Report report, HashSet<(int, int, int)> torchCells)
    {
        foreach (bool entry in new[] { true, false })
        {
            var frame = TunnelFeature.PortalFrame.Of(bore, entry);
            var reach = frame.Reach;
            for (int wz = reach.MinZ; wz <= reach.MaxZ; wz++)
                for (int wx = reach.MinX; wx <= reach.MaxX; wx++)
                {
                    if (!TunnelFeature.FacadeColumnAt(bore, frame, wx, wz, out var column)) continue;
                    for (int h = 1; h <= TunnelFeature.HeadwallHeight; h++)
                    {
                        var due = TunnelFeature.Masonry(column, h);
                        if (torchCells.Contains((wx, column.Floor + h, wz))) continue;
                        var held = world.GetBlock(wx, column.Floor + h, wz);
                        bool fits = due is { } block ? held == block : !Blocks.IsSolid(held);
                        if (fits) continue;
                        report.PortalIssues++;
                        report.Note("portal", $"portal facade at ({wx},{column.Floor + h},{wz}) holds {held} where {(due?.ToString() ?? "the aperture's air")} is due");
                    }
                }
        }
    }

    /// <summary>The torches whose flame stands, the longest run of the bore between two of them
    /// (or a mouth), and the dimmest torchlight along the centreline at head height.</summary>
    private static void InspectLight(IVoxelSource world, TunnelBore bore, Report report)
    {
        var lit = bore.Torches.Where(t => world.GetBlock(t.X, t.Y + 1, t.Z) == TunnelFeature.FlameBlock).ToList();
        report.Torches = lit.Count;
        var alongs = new List<float> { 0f, bore.Length };
        foreach (var (x, _, z, _) in lit)
            if (bore.Nearest(x, z, out _, out var along, out _, out _)) alongs.Add(along);
        alongs.Sort();
        for (int i = 1; i < alongs.Count; i++) report.DarkestGap = MathF.Max(report.DarkestGap, alongs[i] - alongs[i - 1]);
        int emission = Blocks.Emission(TunnelFeature.FlameBlock);
        for (float along = 0f; along <= bore.Length; along += 1f)
        {
            var at = bore.PointAlong(along);
            int x = (int)MathF.Floor(at.X), z = (int)MathF.Floor(at.Y);
            int y = (int)MathF.Round(bore.FloorAlong(along)) + 2;
            int best = 0;
            foreach (var t in lit)
            {
                int steps = Math.Abs(t.X - x) + Math.Abs(t.Y + 1 - y) + Math.Abs(t.Z - z);
                best = Math.Max(best, emission - LightField.Falloff * steps);
            }
            report.DimmestLight = Math.Min(report.DimmestLight, best);
        }
    }

    /// <summary>A body set down at one mouth and walked along the centreline to the other: true when
    /// it arrives within two voxels of the far mouth in the time a steady walk allows.</summary>
    private static bool WalkThrough(IVoxelSource world, TunnelBore bore, bool forward, out bool feetRose)
    {
        feetRose = false;
        float length = bore.Length;
        float start = forward ? 0f : length, end = forward ? length : 0f;
        var from = bore.PointAlong(start);
        var player = new Player { Position = new Vector3(from.X, MathF.Round(bore.FloorAlong(start)) + 1f, from.Y) };
        var goal = bore.PointAlong(end);
        int ticks = (int)(60f * (length / 2f + 10f));
        for (int i = 0; i < ticks; i++)
        {
            var here = new Vector2(player.Position.X, player.Position.Z);
            if (Vector2.Distance(here, goal) <= 2f) return true;
            bore.Nearest((int)MathF.Floor(here.X), (int)MathF.Floor(here.Y), out _, out var along, out var floorY, out _);
            float ahead = forward ? MathF.Min(length, along + 4f) : MathF.Max(0f, along - 4f);
            var target = bore.PointAlong(ahead);
            var heading = target - here;
            var wish = heading.LengthSquared() > 1e-6f ? Vector2.Normalize(heading) : Vector2.Zero;
            player.Update(world, 1f / 60f, new Vector3(wish.X, 0f, wish.Y), false, false, false, null);
            if (player.Position.Y > MathF.Round(floorY) + 1f + Player.StepHeight) feetRose = true;
        }
        return false;
    }
}
