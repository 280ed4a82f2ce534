using System.Numerics;
using Belnozo.Core;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Entities;

/// <summary>
/// Every resource node in the world — trees, ore, stone and the pits a player works by hand. Remembers the ones that
/// have been worked and how long each has to wait before it can be had again, and puts them back once enough time has
/// passed and nothing is standing where they would grow.
/// The server's replay uses <see cref="SetWorkedFromServer"/>, which leaves the growing-back to the other side. A
/// harvest made elsewhere is reported through <see cref="NoteHarvested"/>.
/// </summary>
public sealed class ResourceKeeper
{
    private IVoxelEditor _world;

    private readonly Dictionary<(int X, int Y, int Z), SavedResource> _worked;

    /// <summary>Asked to show a puff of dust at a place, with a colour and a size.</summary>
    public Action<Vector3, Vector3, float>? Puff;

    /// <summary>How long a node waits before trying again when something stands where it would grow back.</summary>
    public const float OccupiedRetrySeconds = 2f;

    private const int MaxClusterBlocks = 64;

    private static readonly float Reach =
        WorldScale.ToVoxels(3.2f);

    public ResourceKeeper(IVoxelEditor world)
    {
        _world = world;
        _worked = new Dictionary<(int X, int Y, int Z), SavedResource>();
    }

    /// <summary>How far along the view ray a node can be reached, in voxels.</summary>
    public static float ReachVoxels => Reach;

    /// <summary>Seconds left before the worked cell at a place grows back, or null when it is not worked.</summary>
    public float? RemainingAt(int x, int y, int z) =>
        _worked.TryGetValue((x, y, z), out var saved) ? saved.Remaining : null;

    /// <summary>A line for the console after a harvest.</summary>
    public event Action<string>? Announce;

    /// <summary>What kind of resource was harvested and how many came off it.</summary>
    public event Action<ResourceKind, int>? Harvested;

    /// <summary>
    /// Every worked cell, with how long it has left before it grows back. Read by the save — see
    /// <see cref="CaptureTo"/>.
    /// </summary>
    public IEnumerable<SavedResource> Worked =>
        _worked.Values;

    /// <summary>
    /// How long a felled tree takes to grow back. Left unset, felled trees are not remembered and stay gone.
    /// </summary>
    public float? TimberRegrowSeconds { get; set; }

    /// <summary>What a gather took: the material, what landed, where, from which block and how many blocks.</summary>
    public readonly record struct Gathered(ForgeMaterial Material, Player.Granted Landed, Vector3 Centre, BlockType Block, int Blocks);

    /// <summary>Every cell of the node at a place, or none when nothing gatherable is there.</summary>
    public IReadOnlyList<(int X, int Y, int Z)> NodeCells((int X, int Y, int Z) at)
    {
        var block = _world.GetBlock(at.X, at.Y, at.Z);
        return Yield(block) is not null ? Cluster(at, block) : [];
    }

    /// <summary>
    /// Whether something is standing in a cell, so a node does not grow back through it.
    /// </summary>
    public Func<int, int, int, bool>? Occupied { get; set; }

    /// <summary>
    /// Only the three ore blocks leave a spent block. Every other node is cleared to air.
    /// </summary>
    private static BlockType SpentForm(BlockType block) =>
        block is BlockType.OreCopper or BlockType.OreIron or BlockType.OreAluminum
            ? BlockType.OreSpent
            : BlockType.Air;

    /// <summary>What a node gives off, and which kind of thing it is.</summary>
    public static ForgeMaterial? Yield(BlockType block) =>
        ResourceSpots.Yield(block);

    /// <summary>
    /// The resource the camera is pointing at — the first solid block along the view ray, if it is a node, within
    /// reach.
    /// </summary>
    public (int X, int Y, int Z)? Sighted(Vector3 eye, Vector3 forward)
    {
        // The ray is sampled every quarter voxel, not walked cell by cell, so a thin corner
        // crossing between samples can be skipped.
        for (var d = 0.25f; d <= ReachVoxels; d += 0.25f)
        {
            var p = eye + forward * d;
            var x = (int)MathF.Floor(p.X);
            var y = (int)MathF.Floor(p.Y);
            var z = (int)MathF.Floor(p.Z);
            var block = _world.GetBlock(x, y, z);
            if (block == BlockType.Air)
            {
                continue;
            }

            // The first non-air block ends the search even when it is not a node, so a node behind
            // a wall is not sighted.
            return Yield(block) is not null ? (x, y, z) : null;
        }

        return null;
    }

    /// <summary>
    /// The prompt for the sighted node: how to mine it when it is rock, otherwise what gathering it gives.
    /// </summary>
    public string? Prompt(Vector3 eye, Vector3 forward)
    {
        var sighted = Sighted(eye, forward);
        // A null result fails the pattern and returns no prompt.
        if (sighted is not ({ } x, var y, var z))
        {
            return null;
        }

        if (Yield(_world.GetBlock(x, y, z)) is not { } material)
        {
            return null;
        }
        if (RockOf(material) is { } pick && ResourceSpots.CanBeMined(pick))
        {
            return MinePrompt(pick);
        }

        return $"E  GATHER {Items.ForgeMaterials.Get(material).Display.ToUpperInvariant()}";
    }

    /// <summary>
    /// Asked how a mineable node is to be worked. Left unset, the work finishes straight away.
    /// </summary>
    public Func<ResourceKind, Vector3, Func<bool>, bool>? Miner { get; set; }

    /// <summary>
    /// What the player is holding — read for whether a swing on rock is with a pickaxe at all.
    /// </summary>
    public Func<ItemDefinition?>? Held { get; set; }

    /// <summary>
    /// Works a node: a mineable kind goes through <see cref="Miner"/> when one is set, anything else finishes at once.
    /// </summary>
    public bool Mine(ResourceKind kind, Vector3 at, Func<bool> finish)
    {
        // Non-mineable kinds, or no Miner set, finish immediately and return finish's result.
        if (!ResourceSpots.CanBeMined(kind) || Miner is not { } miner)
        {
            return finish();
        }
        return miner(kind, at, finish);
    }

    public string? MinePrompt(ResourceKind rock)
    {
        if (!Mining.IsPickaxe(Held?.Invoke()))
        {
            return "HOLD A PICKAXE TO MINE";
        }

        return $"E  MINE {ResourceSpots.Display(rock)}";
    }

    public static ResourceKind? RockOf(ForgeMaterial material) =>
        material switch
        {
            ForgeMaterial.Stone => ResourceKind.Stone,
            ForgeMaterial.CopperOre => ResourceKind.Copper,
            ForgeMaterial.AluminumOre => ResourceKind.Aluminum,
            ForgeMaterial.IronOre => ResourceKind.Iron,
            _ => null
        };

    public (ForgeMaterial Material, int Yield, int Blocks)? Preview((int X, int Y, int Z) at)
    {
        var block = _world.GetBlock(at.X, at.Y, at.Z);
        if (Yield(block) is not { } material)
        {
            return null;
        }

        var blocks = Cluster(at, block).Count;
        return (material, YieldOf(material, blocks), blocks);
    }

    /// <summary>
    /// Stone always gives 1. Other nodes give half their block count rounded down, with a minimum
    /// of 1, e.g. 7 blocks give 3 and 1 block gives 1.
    /// </summary>
    private static int YieldOf(ForgeMaterial material, int blocks) =>
        material is ForgeMaterial.Stone or ForgeMaterial.Wood
            ? 1
            : Math.Max(1, blocks / 2);

    /// <summary>
    /// Break the node at a place: every connected block of it is replaced by its spent form, remembered so it can grow
    /// back, and the material goes to the player.
    /// </summary>
    public Gathered? GatherAt(Player player, (int X, int Y, int Z) at)
    {
        var block = _world.GetBlock(at.X, at.Y, at.Z);
        if (Yield(block) is not { } material)
        {
            return null;
        }

        var cells = Cluster(at, block);
        var spent = SpentForm(block);
        var centre = new Vector3(
            (float)cells.Average(c => c.X) + 0.5f,
            (float)cells.Average(c => c.Y) + 0.5f,
            (float)cells.Average(c => c.Z) + 0.5f);

        foreach (var (x, y, z) in cells)
        {
            // The block is read before overwriting so the exact type is stored and restored. Cells
            // of a cluster can differ in block type while yielding the same material.
            var was = _world.GetBlock(x, y, z);
            _world.SetBlock(x, y, z, spent);
            // Felled timber turns to air. With no regrow time set it is not remembered, so the
            // tree stays gone. Ore always has a spent form and is always remembered.
            if (spent == BlockType.Air && TimberRegrowSeconds is null)
            {
                continue;
            }

            // Ore prefers a per-place patience and falls back to a default by kind. Every ore that
            // is not iron or aluminum, copper included, uses copper's default.
            var seconds = spent == BlockType.Air
                ? TimberRegrowSeconds!.Value
                : ResourceSpots.PatienceAt(x, y, z) ?? ResourceSpots.DefaultRespawnSeconds(material switch
                {
                    ForgeMaterial.IronOre => ResourceKind.Iron,
                    ForgeMaterial.AluminumOre => ResourceKind.Aluminum,
                    _ => ResourceKind.Copper
                });
            Remember(x, y, z, was.ToString(), seconds);
        }

        // Only rock kinds get the tool bonus. Non-rock materials add nothing.
        var bonus = RockOf(material) is { } rock ? Mining.BonusOn(player.Hotbar.Selected, rock) : 0;
        var count = YieldOf(material, cells.Count) + bonus;
        var landed = player.GiveMaterial(material, count);
        player.GainSkillXp(Core.Attribute.Harvesting, LifeSkillXp.ForNode(material));
        Puff?.Invoke(centre, Blocks.Palette[(int)block], PuffSize(cells.Count));
        Announce?.Invoke(HarvestLine(material, landed));
        Audio.Sfx.PlayVariedAt(SoundOf(block), centre, 0.9f, 0.08f);
        return new Gathered(material, landed, centre, block, cells.Count);
    }

    /// <summary>
    /// E at what the eye is on: the sighted node is worked — rock through <see cref="Mine"/>, which may hold it to a
    /// pickaxe's swing, anything else at once. False when no node is in sight or nothing came of it.
    /// </summary>
    public bool Gather(Player player, Vector3 eye, Vector3 forward)
    {
        if (Sighted(eye, forward) is not { } at || Yield(_world.GetBlock(at.X, at.Y, at.Z)) is not { } material)
        {
            return false;
        }

        bool Finish() => GatherAt(player, at) is not null;
        return RockOf(material) is { } rock
            ? Mine(rock, new Vector3(at.X + 0.5f, at.Y + 0.5f, at.Z + 0.5f), Finish)
            : Finish();
    }

    /// <summary>How big the puff is for a node of so many blocks.</summary>
    public static float PuffSize(int blocks) =>
        MathF.Min(2f, 0.6f + blocks * 0.12f);

    public static string SoundOf(BlockType node) =>
        Yield(node) == ForgeMaterial.Wood || Blocks.IsTreePart(node) ? "pickup" : "forge_hammer";

    public static string SoundOf(ResourceKind kind) =>
        kind switch
        {
            ResourceKind.Wood => "pickup",
            ResourceKind.Flax => "step_soft",
            _ => "forge_hammer"
        };

    public static float PitPuffSize(ResourceKind kind) =>
        kind == ResourceKind.Flax ? 0.9f : 1.6f;

    /// <summary>
    /// The connected cells of a node, flood-filled outward from the struck one through neighbours that yield the same
    /// material, up to a fixed number of blocks.
    /// </summary>
    private List<(int X, int Y, int Z)> Cluster((int X, int Y, int Z) from, BlockType block)
    {
        var material = Yield(block);
        var cells = new List<(int X, int Y, int Z)>();
        var seen = new HashSet<(int X, int Y, int Z)> { from };
        var open = new Queue<(int X, int Y, int Z)>();
        open.Enqueue(from);
        // The cap is checked before each dequeue, so at most 64 cells are taken. Cells still
        // queued are left untouched, and the flood has no fixed order past breadth-first.
        while (open.Count > 0 && cells.Count < MaxClusterBlocks)
        {
            var cell = open.Dequeue();
            cells.Add(cell);
            // All 26 neighbours count, diagonals included, so blocks touching only at a corner
            // belong to one node.
            for (var dy = -1; dy <= 1; dy++)
            {
                for (var dz = -1; dz <= 1; dz++)
                {
                    for (var dx = -1; dx <= 1; dx++)
                    {
                        (int X, int Y, int Z) next = (cell.X + dx, cell.Y + dy, cell.Z + dz);
                        // Neighbours are marked seen even when they do not match, so each cell is
                        // read from the world at most once per fill.
                        if (seen.Add(next) && Yield(_world.GetBlock(next.X, next.Y, next.Z)) == material)
                        {
                            open.Enqueue(next);
                        }
                    }
                }
            }
        }

        return cells;
    }

    /// <summary>
    /// Work a pit: the block stays where it is, the place is remembered as worked until its time runs out, and the
    /// material goes to the player. Returns false when the place is already worked.
    /// </summary>
    public bool WorkPit(Player player, ResourceKind kind, Vector3 at, float respawnSeconds, int yield)
    {
        // Pits are keyed by the floored cell of the given point, matching IsWorked(Vector3), so
        // both must use the same point.
        var x = (int)MathF.Floor(at.X);
        var y = (int)MathF.Floor(at.Y);
        var z = (int)MathF.Floor(at.Z);
        if (IsWorked(x, y, z))
        {
            return false;
        }

        // An empty block name marks a pit. On expiry nothing is placed back and the entry is
        // simply dropped. A non-positive time falls back to the kind's default.
        Remember(x, y, z, "", respawnSeconds > 0f ? respawnSeconds : ResourceSpots.DefaultRespawnSeconds(kind));

        var material = ResourceSpots.Material(kind);
        var count = ResourceSpots.Yield(kind, yield) + Mining.BonusOn(player.Hotbar.Selected, kind);
        var landed = player.GiveMaterial(material, count);
        player.GainSkillXp(Core.Attribute.Harvesting, LifeSkillXp.ForPit(kind));
        var centre = at + new Vector3(0f, WorldScale.ToVoxels(0.5f), 0f);
        Puff?.Invoke(centre, Blocks.Palette[(int)Items.ForgeMaterials.Get(material).Block], PitPuffSize(kind));
        Announce?.Invoke(HarvestLine(material, landed));
        Audio.Sfx.PlayVariedAt(SoundOf(kind), at, 0.9f, 0.08f);
        // The reported count includes what spilled at the player's feet, not only what was kept.
        Harvested?.Invoke(kind, landed.Kept + landed.Dropped);
        return true;
    }

    /// <summary>
    /// Mark a place worked or not as the server says, without reporting it and without a clock of its own — a place
    /// marked here stays worked until the server clears it.
    /// </summary>
    public void SetWorkedFromServer(int x, int y, int z, bool worked)
    {
        if (worked)
        {
            // float.MaxValue never runs out at any plausible frame time, so the local clock never
            // restores a server-marked place. Only a call with worked false clears it. The empty
            // block name also marks it as a pit to ForgetWorkedPitsIn.
            _worked[(x, y, z)] = new SavedResource
            {
                X = x, Y = y, Z = z, Block = "", Remaining = float.MaxValue
            };
            return;
        }

        _worked.Remove((x, y, z));
    }

    /// <summary>
    /// Forget every worked pit — the places that kept no block of their own — inside a column range.
    /// </summary>
    public void ForgetWorkedPitsIn(int minX, int minZ, int maxX, int maxZ)
    {
        // Matches are gathered first and removed afterwards, since removing during the enumeration
        // of the values would throw. The range is inclusive on both ends.
        List<(int X, int Y, int Z)>? forget = null;
        foreach (var pit in _worked.Values)
        {
            // Only pits, with an empty block name, are forgotten. Worked ore and timber in the
            // range keep their clocks.
            if (pit.Block.Length == 0 && pit.X >= minX && pit.X <= maxX && pit.Z >= minZ && pit.Z <= maxZ)
            {
                (forget ??= []).Add((pit.X, pit.Y, pit.Z));
            }
        }

        if (forget is null)
        {
            return;
        }

        foreach (var at in forget)
        {
            _worked.Remove(at);
        }
    }

    /// <summary>Report a harvest made elsewhere, with the count it gave.</summary>
    public void NoteHarvested(ResourceKind kind, int count) =>
        Harvested?.Invoke(kind, count);

    private static string HarvestLine(ForgeMaterial material, Player.Granted landed)
    {
        var name = Items.ForgeMaterials.Get(material).Display.ToUpperInvariant();
        if (!landed.Spilled)
        {
            return $"+{landed.Kept} {name}";
        }

        // When nothing fit in the bag, the line reports only the dropped count.
        return landed.Kept <= 0
            ? $"YOUR BAG IS FULL - {landed.Dropped} {name} AT YOUR FEET"
            : $"+{landed.Kept} {name} - BAG FULL, {landed.Dropped} AT YOUR FEET";
    }

    public bool IsWorked(Vector3 at) =>
        IsWorked((int)MathF.Floor(at.X), (int)MathF.Floor(at.Y), (int)MathF.Floor(at.Z));

    private void Remember(int x, int y, int z, string block, float seconds)
    {
        // The clock is floored at one second, so a zero or negative time still takes at least a
        // second to come back, e.g. 0.2 becomes 1.
        var saved = _worked[(x, y, z)] = new SavedResource
        {
            X = x, Y = y, Z = z, Block = block, Remaining = MathF.Max(1f, seconds)
        };
        Spot?.Invoke(saved, true);
    }

    /// <summary>
    /// Reported when a place becomes worked (true) and when it grows back (false).
    /// </summary>
    public event Action<SavedResource, bool>? Spot;

    /// <summary>
    /// Returns the block actually standing at a position, when something other than the world decides that. Left
    /// unset, the world is read directly.
    /// </summary>
    public Func<int, int, int, BlockType>? StandingBlock { get; set; }

    /// <summary>
    /// Called once per frame. A node whose clock has run out, whose place still reads as its spent form, and whose
    /// place has nothing standing in it grows back into the node it was — through <see cref="IVoxelEditor"/>.
    /// </summary>
    public void Update(float dt)
    {
        if (_worked.Count <= 0)
        {
            return;
        }

        List<(int X, int Y, int Z)>? grew = null;
        // The first pass only ticks clocks and collects the expired cells; removing them here
        // would change the dictionary while it is being enumerated.
        foreach (var tree in _worked.Values)
        {
            tree.Remaining -= dt;
            if (tree.Remaining > 0f)
            {
                continue;
            }

            (grew ??= [])!.Add((tree.X, tree.Y, tree.Z));
        }

        if (grew is null)
        {
            return;
        }

        // A cell comes out of the worked set when its stored block no longer reads as its spent
        // form, since something else has changed the place and nothing is restored. Pits, which
        // keep an empty block name, also just come out. Only an occupied spot stays, with its
        // clock reset.
        foreach (var (x, y, z) in grew)
        {
            var tree = _worked[(x, y, z)];
            if (tree.Block.Length > 0 && Enum.TryParse<BlockType>(tree.Block, out var kept))
            {
                var standing = StandingBlock is { } read ? read(x, y, z) : _world.GetBlock(x, y, z);
                // Growing back only happens over the spent form, so a block a player placed in the
                // meantime is never overwritten.
                if (standing == SpentForm(kept))
                {
                    if (Occupied?.Invoke(x, y, z) ?? false)
                    {
                        // Something is standing where it was to grow; try again shortly.
                        tree.Remaining = ResourceKeeper.OccupiedRetrySeconds;
                        continue;
                    }
                    _world.SetBlock(x, y, z, kept);
                }
            }

            _worked.Remove((x, y, z));
            Spot?.Invoke(tree, false);
        }
    }

    public void SetPatience(int x, int y, int z, float seconds) =>
        ResourceSpots.SetPatience(x, y, z, seconds);

    public bool IsWorked(int x, int y, int z) =>
        _worked.ContainsKey((x, y, z));

    public int WorkedCount => _worked.Count;

    /// <summary>Append every node currently set aside, so the save can resume them — <see cref="RestoreFrom"/>.</summary>
    public void CaptureTo(List<SavedResource> into) => into.AddRange(_worked.Values);

    /// <summary>Put back the nodes a save remembered, with how far along they were when the game closed.</summary>
    public void RestoreFrom(IEnumerable<SavedResource> saved)
    {
        // Existing entries are dropped first, so the save replaces rather than merges. A repeated
        // position in the save keeps the last one.
        _worked.Clear();
        foreach (var tree in saved)
        {
            _worked[(tree.X, tree.Y, tree.Z)] = tree;
        }
    }

    public void Clear() => _worked.Clear();
}
