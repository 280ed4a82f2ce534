using System.Linq;
using Belnozo.Entities;
using Belnozo.World;

namespace Belnozo.Online;

// <summary>
// This player's own homes, stamped into the VoxelWorld. It mirrors the server's deeds: each deed's furniture is written as
// blocks, a deed no longer owned is dropped, and the feature planner is asked for each deed's shape. Until the planner
// answers, the ask is retried every two seconds. Once a shape is known, its doorways are held and written from the
// deed's door state.
// </summary>
public sealed class PersonalHomes(VoxelWorld world)
{
    private readonly Dictionary<(int, int), House> _houses = [];
    private readonly Dictionary<(int, int, int), BlockType> _shadow = [];
    public const double ShapeRetrySeconds = 2.0;

    private sealed class House
    {
        public required SavedHome Deed;
        public HomeShape? Shape;
        public string Signature = "";
        public readonly Dictionary<(int, int, int), BlockType> Furniture = [];
        public double ShapeAskedAt = double.NegativeInfinity;
        public int DoorsWritten = -1;                         // The door state last written (-1 = none yet).
        public readonly Dictionary<(int, int, int), BlockType> ClosedOf = [];   // A doorway's own blocks as the shape gives them, kept for Drop.
    }

    /// <summary>The deeds currently stamped.</summary>
    public int Houses => _houses.Count;
    /// <summary>Doorway cells held, with the shared world's block for each.</summary>
    public int HeldCells => _shadow.Count;
    /// <summary>Doorway cells that currently read as Air.</summary>
    public int OpenDoorCells =>
        _houses.Values.Sum(h => h.ClosedOf.Keys.Count(c => (world.OverrideAt(c.Item1, c.Item2, c.Item3) ?? world.GetBlock(c.Item1, c.Item2, c.Item3)) == BlockType.Air));
    /// <summary>Held cells whose shared block is Air.</summary>
    public int SharedOpenCells => _shadow.Values.Count(b => b == BlockType.Air);

    /// <summary>The furniture cells stamped for one plot; null when nothing is stamped there.</summary>
    public IReadOnlyDictionary<(int, int, int), BlockType>? FurnitureOf(int x, int z)
        => _houses.TryGetValue((x, z), out var house) ? house.Furniture : null;

    /// <summary>The shape the planner gave for one plot; null until the first ask lands.</summary>
    public HomeShape? ShapeOf(int x, int z) => _houses.TryGetValue((x, z), out var house) ? house.Shape : null;

    /// <summary>Records the shared block for a held cell; false when the cell isn't held.</summary>
    public bool Hold(int x, int y, int z, BlockType shared) { if (_shadow.Count == 0 || !_shadow.ContainsKey((x, y, z))) return false; _shadow[(x, y, z)] = shared; return true; }

    /// <summary>Mirrors the server's deeds: stamps new ones, drops gone ones, keeps held ones current, and asks the planner for each new deed's shape.</summary>
    public void Sync(HomeKeeper keeper, Belnozo.World.Features.FeaturePlanner features, double now)
    {
        // The keys are copied first because Drop removes from the dictionary while this loop walks
        // it.
        foreach (var key in _houses.Keys.ToList())
            if (!keeper.Owns(key.Item1, key.Item2)) Drop(key);
        foreach (var deed in keeper.Deeds)
        {
            var key = (deed.X, deed.Z);
            if (!_houses.TryGetValue(key, out var house)) _houses[key] = house = new House { Deed = deed };
            // The stored deed is replaced every sync so the door state and furniture read below
            // are the server's latest.
            house.Deed = deed;
            // Only the plot whose coordinates match the viewed deed draws it; every other plot
            // draws its own deed.
            var viewed = keeper.ViewedDeed is { } v && v.X == deed.X && v.Z == deed.Z ? v : null;
            WriteFurniture(house, deed, viewed);       // The deed's own furniture, or the viewed deed's when this plot is the one being viewed.
            // Ask runs before WriteDoors so that a shape found on this pass has its doors written
            // on the same pass.
            Ask(house, features, now);
            WriteDoors(house);
        }
    }

    /// <summary>Retries the planner for the deeds whose shape is unknown.</summary>
    public void Poll(Belnozo.World.Features.FeaturePlanner features, double now)
    {
        foreach (var house in _houses.Values)
            if (house.Shape is null) { Ask(house, features, now); WriteDoors(house); }
    }

    // Writes the doorways for the deed's door state, once the shape is known and only when that state changed.
    private void WriteDoors(House house)
    {
        // DoorsWritten starts at -1, so the first pass after a shape lands always writes, whatever
        // the door state.
        if (house.Shape is not { } shape || house.DoorsWritten == house.Deed.DoorsOpen) return;
        house.DoorsWritten = house.Deed.DoorsOpen;
        world.SetBlocks(HomeBlocks.Doors(shape, house.Deed.DoorsOpen)
            .Select(w => (w.Item1.Item1, w.Item1.Item2, w.Item1.Item3, w.Item2)));
    }

    // A key for a plot's furniture layout, so the stamp is rebuilt only when the layout changes.
    private static string Signature(SavedHome deed, bool viewed)
        => (viewed ? "view:" : "own:") + deed.Furniture.Count + ":" + string.Join(';', deed.Furniture.Select(f => $"{f.Asset}@{f.X},{f.Z}r{f.Rotation}{(f.Upper ? "u" : "")}"));

    // <summary>
    // Rebuilds a plot's furniture stamp only when that plot's layout changed. A plot being viewed draws the viewed deed's layout.
    // </summary>
    private void WriteFurniture(House house, SavedHome deed, SavedHome? viewed)
    {
        string signature = Signature(viewed ?? deed, viewed != null);
        if (signature == house.Signature) return;           // Nothing about this plot's furniture changed.
        house.Signature = signature;
        // Unstamping first keeps cells the new layout no longer uses from being left behind.
        Unstamp(house.Furniture);                           // The old layout is released before the new one is written.
        var writes = viewed == null
            ? HomeBlocks.Furniture(deed, deed.Furniture, true) : HomeBlocks.Furniture(viewed, viewed.Furniture, false);
        // Stamping is lazy; SetBlocks enumerating it is what fills house.Furniture, so the record
        // matches only the cells actually written.
        world.SetBlocks(Stamping(writes, house.Furniture));
    }

    // The stamp to write, recorded for the next Unstamp. A Clip cell is left out where the world is already solid.
    private IEnumerable<(int, int, int, BlockType)> Stamping(IEnumerable<((int, int, int), BlockType)> writes, Dictionary<(int, int, int), BlockType> into)
    {
        foreach (var ((x, y, z), block) in writes)
            if (block == BlockType.Clip && Blocks.IsSolid(world.GetBlock(x, y, z))) continue;
            else { into[(x, y, z)] = block; yield return (x, y, z, block); }
    }

    // Releases a plot's stamp: cells that still show the stamped block revert, and the record is cleared either way.
    private void Unstamp(Dictionary<(int, int, int), BlockType> written)
    {
        if (written.Count == 0) return;
        var reverts = new List<(int, int, int, BlockType)>();
        foreach (var (cell, block) in written)
            if ((world.OverrideAt(cell.Item1, cell.Item2, cell.Item3) ?? world.GetBlock(cell.Item1, cell.Item2, cell.Item3)) == block)
                reverts.Add((cell.Item1, cell.Item2, cell.Item3, default(BlockType)));
        world.SetBlocks(reverts);
        written.Clear();
    }

    // Asks the feature planner for the plot's shape, at most once per retry interval, and holds the shape's doorway cells once it answers.
    private void Ask(House house, Belnozo.World.Features.FeaturePlanner? features, double now)
    {
        // ShapeAskedAt starts at negative infinity, so the first ask always runs; after that, asks
        // are at least ShapeRetrySeconds apart, e.g. asks at 0 then 2.0, and never at 1.5.
        if (house.Shape != null || now - house.ShapeAskedAt < ShapeRetrySeconds) return;
        house.ShapeAskedAt = now;
        var shape = HomeShape.Of(features, house.Deed);
        if (shape == null) return;                          // A retry waits: the planner may not have run yet.
        house.Shape = shape;
        house.DoorsWritten = -1;                            // The shape is new, so the next WriteDoors must write.
        // Each doorway cell keeps its shape block, and the shadow keeps what the world shows there now (or the shape block when nothing overrides it).
        foreach (var door in shape.Doors)
            foreach (var (x, y, z, block) in door.Cells) { house.ClosedOf[(x, y, z)] = block; _shadow[(x, y, z)] = world.OverrideAt(x, y, z) ?? block; }
    }

    // Forgets a deed no longer owned: its furniture is unstamped and its doorway cells get back the held shared blocks.
    private void Drop((int, int) key)
    {
        if (!_houses.Remove(key, out var house)) return;
        Unstamp(house.Furniture);
        var restores = new List<(int, int, int, BlockType)>();
        foreach (var (cell, block) in house.ClosedOf)
        {
            // A cell missing from the shadow restores to its shape block instead.
            restores.Add((cell.Item1, cell.Item2, cell.Item3, _shadow.GetValueOrDefault(cell, block)));
            // Doorway cells are keyed by position alone, so two deeds sharing a cell share one
            // shadow entry, and the first Drop removes it for both.
            _shadow.Remove(cell);
        }
        world.SetBlocks(restores);
    }
}
