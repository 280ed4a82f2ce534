using System.Numerics;
using Belnozo.Core;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Entities;

/// <summary>
/// HOMES YOU OWN. Walk to a home's sign, E, and for its price the whole house
/// is yours - set down and held for good. Your homes are saved with this world
/// and tucked back in the moment it loads, so you walk in to them every time.
/// </summary>
public sealed class HomeKeeper
{
    private static readonly float Reach = WorldScale.ToVoxels(2.6f);
    private VoxelWorld _world;
    private readonly Dictionary<(int X, int Z), SavedHome> _deeds = new();

    /// <summary>
    /// Every home that has EVER been bought - kept apart from _deeds so a home
    /// whose deed was dropped still counts as bought. (A save written before
    /// this existed fills it in from the deeds.)
    /// </summary>
    private readonly HashSet<(int X, int Z)> _everBought = new();

    public HomeKeeper(VoxelWorld world)
    {
        _world = world;
        WritesBlocks = true;
    }

    /// <summary>Has this home ever been bought by anyone?</summary>
    public bool BoughtBefore(HomeSignFeature sign) => _everBought.Contains((sign.HomeX, sign.HomeZ));
    public event Action<string>? Announce;

    /// <summary>The one chest store the save reads and writes.</summary>
    public ChestStore? Chests { get; set; }

    /// <summary>Chests whose furniture went away, by id.</summary>
    public event Action<IReadOnlyList<string>>? ChestsLifted;
    public event Action<HomeSignFeature>? PurchaseRequested;
    public event Action<HomeSignFeature>? ManageRequested;

    /// <summary>A home was bought, at these coordinates.</summary>
    public event Action<int, int>? Bought;
    public Func<int, int, int>? StandingAt { get; set; }
    public IEnumerable<SavedHome> Deeds => _deeds.Values;

    public bool Owns(int homeX, int homeZ) => _deeds.ContainsKey((homeX, homeZ));

    public SavedHome? DeedFor(HomeSignFeature sign) => _deeds.GetValueOrDefault((sign.HomeX, sign.HomeZ));

    public void Rename(SavedHome deed, string name) => deed.Name = name.Trim();

    /// <summary>One home at a time is the usual one - every other stops being it.</summary>
    public void SetRespawn(SavedHome deed, HomeSignFeature sign)
    {
        foreach (var d in _deeds.Values) d.Respawn = false;
        deed.Respawn = true;
        deed.SpawnX = sign.X;
        deed.SpawnY = sign.GroundY + 1;
        deed.SpawnZ = sign.Z;
        Announce?.Invoke("YOU WILL WAKE UP HERE");
    }

    public void ClearRespawn()
    {
        foreach (var d in _deeds.Values) d.Respawn = false;
    }

    /// <summary>Where you come to after you fall, if you have a home you want to wake up in.</summary>
    public Vector3? RespawnAnchor()
    {
        foreach (var d in _deeds.Values)
            if (d.Respawn && d.SpawnY > 0)
                return new Vector3(d.SpawnX + 0.5f, d.SpawnY, d.SpawnZ + 0.5f);
        return null;
    }

    private List<HomeSignFeature> _near = new();
    /// <summary>
    /// The X and Z far out make the first call always miss the cache, since the squared distance
    /// from it overflows to infinity.
    /// </summary>
    private Vector3 _nearAt = new(float.MaxValue, 0, float.MaxValue);
    private readonly List<WorldFeature> _scratch = new();

    /// <summary>
    /// Signs are gathered from a 400 by 400 square around the position and reused until the
    /// position moves 32 or more blocks sideways; height is ignored. With about 200 blocks of
    /// margin, any sign within reach stays in the cached list.
    /// </summary>
    private List<HomeSignFeature> Nearby(Vector3 position)
    {
        var away = position - _nearAt;
        if (away.X * away.X + away.Z * away.Z < 32 * 32) return _near;
        _nearAt = position;
        var x = (int)position.X;
        var z = (int)position.Z;
        _world.Generator.Features.Collect(new RectI(x - 200, z - 200, x + 200, z + 200), _scratch);
        _near = _scratch.OfType<HomeSignFeature>().ToList();
        return _near;
    }

    /// <summary>After a jump the cached signs are all in the wrong place.</summary>
    public void ForgetNearby()
    {
        // A fresh list is assigned rather than cleared, so a list already handed out by Near keeps
        // its contents.
        _near = new List<HomeSignFeature>();
        _nearAt = new Vector3(float.MaxValue, 0, float.MaxValue);
    }

    public IReadOnlyList<HomeSignFeature> Near(Vector3 position) => Nearby(position);

    /// <summary>
    /// The nearest sign whose point two blocks above its ground lies within Reach, measured in
    /// three dimensions; a tie goes to the later sign in the list.
    /// </summary>
    public HomeSignFeature? Reachable(Vector3 position)
    {
        HomeSignFeature? best = null;
        float bestD = Reach * Reach;
        foreach (var sign in Nearby(position))
        {
            var dx = sign.X + 0.5f - position.X;
            var dz = sign.Z + 0.5f - position.Z;
            var dy = sign.GroundY + 2 - position.Y;
            var d = dx * dx + dy * dy + dz * dz;
            if (d <= bestD) { bestD = d; best = sign; }
        }
        return best;
    }

    public string? Prompt(Player player)
    {
        var sign = Reachable(player.Position);
        if (sign == null) return null;
        if (!Owns(sign.HomeX, sign.HomeZ))
            return $"BUY THIS HOME - {PriceOf(sign)}  E";
        return "MANAGE YOUR HOME  E";
    }

    /// <summary>For buying: what a sign's home is marked at.</summary>
    public int PriceOf(HomeSignFeature sign) =>
        Reputation.PriceWith(CostOf(sign.Home), StandingAt?.Invoke(sign.HomeX, sign.HomeZ) ?? 0);

    public static int CostOf(string home) => StructureLibrary.Find(home)?.Price ?? 0;

    /// <summary>What a deed's furniture LIST is worth in coins at market - the furnishings themselves, not the shell.</summary>
    public static int FurnishingsIn(SavedHome deed)
    {
        var value = 0;
        foreach (var piece in deed.Furniture)
        {
            var asset = BuildingDesign.ResolveAsset(piece.Asset);
            if (asset != null) value += asset.PriceOrFloor();
        }
        return value;
    }

    /// <summary>
    /// A deed with no recorded price falls back to the list cost. Furnishings count double: paid
    /// 500 with 120 of furniture sells for 740.
    /// </summary>
    public static int ValueOf(SavedHome deed) =>
        (deed.Paid > 0 ? deed.Paid : CostOf(deed.Home)) + FurnishingsIn(deed) * 2;

    /// <summary>Walks away with the deed and everything in it, for the coins the place was paid off with.</summary>
    public bool Sell(Player player, SavedHome deed)
    {
        if (player.FightHolds) { Announce?.Invoke("NOT NOW - THE FIGHT IS ON"); return false; }
        if (!_deeds.ContainsKey((deed.X, deed.Z))) return false;

        var price = ValueOf(deed);
        // Chest ids are announced before the clip and glow come off and the deed is removed, so
        // listeners still see the chests while the deed exists.
        var keyless = deed.Furniture.Where(f => f.ChestId != null).Select(f => f.ChestId!).ToList();
        if (keyless.Count > 0) ChestsLifted?.Invoke(keyless);
        // Blocks are cleared before the deed leaves the dictionary; a later Restore only stamps
        // deeds still held.
        foreach (var piece in deed.Furniture) Unstamp(deed, piece);
        _deeds.Remove((deed.X, deed.Z));
        player.GiveCoins(price);
        Announce?.Invoke($"SOLD FOR {price} COINS");
        return true;
    }

    public bool Interact(Player player)
    {
        var sign = Reachable(player.Position);
        if (sign == null) return false;
        if (Owns(sign.HomeX, sign.HomeZ)) ManageRequested?.Invoke(sign);
        else PurchaseRequested?.Invoke(sign);
        return true;
    }

    public bool Buy(Player player, HomeSignFeature sign)
    {
        if (player.FightHolds) { Announce?.Invoke("NOT NOW - THE FIGHT IS ON"); return false; }
        if (Owns(sign.HomeX, sign.HomeZ)) return false;
        var price = PriceOf(sign);
        // A price of zero or less means the home is unknown to the library or carries no price, so
        // it cannot be bought.
        if (price <= 0) { Announce?.Invoke("THIS HOME IS NOT FOR SALE"); return false; }
        // Coins are spent before the deed is written, so a failed payment leaves no deed behind.
        if (!player.TrySpend(price)) { Announce?.Invoke($"YOU NEED {price} COINS"); return false; }
        _deeds[(sign.HomeX, sign.HomeZ)] = new SavedHome
        {
            X = sign.HomeX, Z = sign.HomeZ, Home = sign.Home, Rotation = sign.Rotation,
            GroundY = sign.GroundY, Paid = price,
        };
        // Ever-bought survives a later sale or dropped deed; only ForgetAll and RestoreFrom empty
        // it.
        _everBought.Add((sign.HomeX, sign.HomeZ));
        Announce?.Invoke("THE HOME IS YOURS");
        Bought?.Invoke(sign.HomeX, sign.HomeZ);
        return true;
    }

    /// <summary>Every owned home's nameplate with the name it carries.</summary>
    public IEnumerable<(Vector3 At, string Name)> OwnedSignNames(Vector3 near)
    {
        foreach (var sign in Nearby(near))
        {
            var deed = _deeds.GetValueOrDefault((sign.HomeX, sign.HomeZ));
            if (deed != null && deed.Name.Length > 0)
                yield return (new Vector3(sign.X + 0.5f, sign.GroundY + 8, sign.Z + 0.5f), deed.Name);
        }
    }

    /// <summary>The shell a deed stands in.</summary>
    private static (int SizeX, int SizeZ, BuildingBlueprint Blueprint)? Frame(SavedHome deed)
    {
        var def = StructureLibrary.Find(deed.Home);
        if (def == null) return null;
        var blueprint = BuildingDesign.ResolveDesign(deed.Home);
        if (blueprint == null) return null;
        return (def.SizeX, def.SizeZ, blueprint);
    }

    /// <summary>The world squares one placed object claims.</summary>
    private static IEnumerable<(int X, int Y, int Z)> ClipFor(SavedHome deed, SavedFurniture placed) =>
        WorldCells(deed, placed, BuildingFurniture.ClipFor);

    /// <summary>Pure, so the editor can show you the exact squares a placed object owns.</summary>
    public static IEnumerable<(int X, int Y, int Z)> ClipCells(SavedHome deed, SavedFurniture placed) =>
        ClipFor(deed, placed);

    /// <summary>The squares an object lights - published as Glow.</summary>
    public static IEnumerable<(int X, int Y, int Z)> GlowCells(SavedHome deed, SavedFurniture placed) =>
        GlowFor(deed, placed);

    private static IEnumerable<(int X, int Y, int Z)> GlowFor(SavedHome deed, SavedFurniture placed) =>
        WorldCells(deed, placed, BuildingFurniture.GlowFor);

    /// <summary>
    /// Turns one piece's cells in the blueprint into world squares, so extent,
    /// glow and undo all go through the same mapping.
    /// </summary>
    private static IEnumerable<(int X, int Y, int Z)> WorldCells(SavedHome deed, SavedFurniture placed,
        Func<BuildingBlueprint, BuildingFurnitureItem, IEnumerable<(int X, int Y, int Z)>> cells)
    {
        // A home missing from the library or with no design yields no cells, so it is neither
        // stamped nor unstamped.
        var frame = Frame(deed);
        if (frame == null) yield break;
        var item = new BuildingFurnitureItem
        {
            AssetId = placed.Asset, X = placed.X, Z = placed.Z, Rotation = placed.Rotation, Upper = placed.Upper,
        };
        foreach (var (x, y, z) in cells(frame.Value.Blueprint, item))
        {
            var (wx, wz) = StructureFeature.Cell(deed.X, deed.Z, frame.Value.SizeX, frame.Value.SizeZ, deed.Rotation, x, z);
            // Blueprint Y 0 sits on the first block above the deed's ground.
            yield return (wx, deed.GroundY + 1 + y, wz);
        }
    }

    /// <summary>Tidies every piece (clip off, back in the store) and lays the new list.</summary>
    public void Refurnish(SavedHome deed, IEnumerable<BuildingFurnitureItem> arranged, bool onlyThisHouse = false)
    {
        // Old pieces must come off while deed.Furniture still lists them; after the swap their
        // cells could not be found.
        foreach (var piece in deed.Furniture) Unstamp(deed, piece);
        // Ids are captured before the list is replaced, so chests that keep the same spot keep the
        // same id.
        var chests = ChestsOf(deed);          // survivors keep their keys
        deed.Furniture = arranged.Select(item => new SavedFurniture
        {
            Asset = item.AssetId, X = item.X, Z = item.Z, Rotation = item.Rotation, Upper = item.Upper,
        }).ToList();
        ReconcileChests(deed, chests);
        if (onlyThisHouse)
        {
            Stamp(deed);
        }
        else
        {
            // Restore stamps every deed, not only this one.
            Restore();
        }
    }

    /// <summary>A host took a deed - replace whatever she held under the same place.</summary>
    public void SetDeed(SavedHome deed) => _deeds[(deed.X, deed.Z)] = deed;

    /// <summary>
    /// The host publishes an owner's deeds when that owner appears - they
    /// replace every deed held here completely.
    /// </summary>
    public void ReplaceMine(IEnumerable<SavedHome> deeds)
    {
        _deeds.Clear();
        foreach (var d in deeds) _deeds[(d.X, d.Z)] = d;
    }

    /// <summary>The guest's own furniture arrived and she put it in its place.</summary>
    public void SetFurniture(SavedHome deed, IEnumerable<BuildingFurnitureItem> arranged)
    {
        // Unlike Refurnish, this neither clears nor stamps blocks; it only swaps the list and
        // keeps chest ids in line.
        var chests = ChestsOf(deed);
        deed.Furniture = arranged.Select(item => new SavedFurniture
        {
            Asset = item.AssetId, X = item.X, Z = item.Z, Rotation = item.Rotation, Upper = item.Upper,
        }).ToList();
        ReconcileChests(deed, chests);
    }

    private static List<(ChestSpot Spot, string Id)> ChestsOf(SavedHome deed) =>
        deed.Furniture.Where(f => f.ChestId != null)
            .Select(f => (new ChestSpot(f.Asset, f.X, f.Z, f.Rotation, f.Upper), f.ChestId!)).ToList();

    private void ReconcileChests(SavedHome deed, List<(ChestSpot Spot, string Id)> before)
    {
        var chests = Chests;
        // NO STORE WIRED, NOTHING CAN BE PERSISTED: DO NOT MINT.
        if (chests == null) return;
        // Every storage-chest piece gets an id: a reused one where Reconcile matched its spot,
        // otherwise a new chest from the store. ids is read by index in the same order as keys.
        var keys = deed.Furniture.Where(f => StorageRules.IsStorageChest(f.Asset)).ToList();
        var after = new List<ChestSpot>();
        after.AddRange(keys.Select(f => new ChestSpot(f.Asset, f.X, f.Z, f.Rotation, f.Upper)));
        var ids = ChestStore.Reconcile(before, after, out var lifted);
        // A null id means no earlier chest matched this spot, so a new chest is made.
        for (var i = 0; i < keys.Count; i++) keys[i].ChestId = ids[i] ?? chests.Create().Id;
        if (lifted.Count > 0) ChestsLifted?.Invoke(lifted);
    }

    /// <summary>Drops a deed without selling it.</summary>
    /// <returns>Was there such a deed to lose?</returns>
    public bool DropDeed(int homeX, int homeZ) => _deeds.Remove((homeX, homeZ));

    /// <summary>NEW WORLD: the deeds go with the world.</summary>
    public void ForgetAll()
    {
        _deeds.Clear();
        _everBought.Clear();
        // The view holds a copy of the deed, so leaving it would draw the old world's furniture.
        _view = null;   // don't carry one world's design into the next
    }

    private (SavedHome Deed, string Host)? _view;

    /// <summary>Shows a host's design for one of the homes held here, without touching its deed.</summary>
    public bool ViewDesign(int homeX, int homeZ, string host, IEnumerable<SavedFurniture> pieces)
    {
        if (!_deeds.TryGetValue((homeX, homeZ), out var deed)) return false;
        // A separate deed with the host's pieces; the held deed and its blocks are not changed.
        _view = (new SavedHome { X = deed.X, Z = deed.Z, Home = deed.Home, Rotation = deed.Rotation,
            GroundY = deed.GroundY, Furniture = pieces.ToList() }, host);
        return true;
    }

    public void EndView() => _view = null;

    public (int X, int Z, string Host)? Viewing => _view is { } v ? (v.Deed.X, v.Deed.Z, v.Host) : null;
    public SavedHome? ViewedDeed => _view?.Deed;

    /// <summary>Every deed's furnishings as props to draw, except the home being viewed.</summary>
    public IEnumerable<(string Asset, Vector3 At, bool Upper, int Rotation)> Props()
    {
        foreach (var deed in _deeds.Values)
        {
            // The viewed home is matched by its X and Z, and its own furniture is skipped so
            // ViewedProps can draw the host's version in its place.
            if (_view is { } v && v.Deed.X == deed.X && v.Deed.Z == deed.Z) continue;
            foreach (var p in PropsOf(deed, deed.Furniture)) yield return p;
        }
    }

    /// <summary>
    /// Every storage chest in the deeds, with where it stands: only when the
    /// asset is a storage chest AND the piece carries a chest id.
    /// </summary>
    public IEnumerable<(string Id, Vector3 At)> StorageChests()
    {
        foreach (var deed in _deeds.Values)
            foreach (var f in deed.Furniture)
            {
                var id = f.ChestId;
                if (id != null && StorageRules.IsStorageChest(f.Asset))
                    foreach (var p in PropsOf(deed, [f])) yield return (id, p.At);
            }
    }

    public IEnumerable<(string Asset, Vector3 At, bool Upper, int Rotation)> ViewedProps()
    {
        if (_view is not { } v) return [];
        return PropsOf(v.Deed, v.Deed.Furniture);
    }

    public static IEnumerable<(string Asset, Vector3 At, bool Upper, int Rotation)> PropsOf(SavedHome deed) =>
        PropsOf(deed, deed.Furniture);

    private static IEnumerable<(string Asset, Vector3 At, bool Upper, int Rotation)> PropsOf(
        SavedHome deed, List<SavedFurniture> pieces)
    {
        var frame = Frame(deed);
        if (frame == null) yield break;
        foreach (var piece in pieces)
        {
            var a = BuildingDesign.ResolveAsset(piece.Asset);
            if (a == null) continue;
            // Assets that take up no cells are not drawn.
            if (BuildingDesign.FurnitureCells(a, piece.Rotation).Count == 0) continue;
            var (ex, ez) = BuildingDesign.FurnitureHalfExtent(a, piece.Rotation);
            var (ix, iz) = BuildingExport.PublishOffset(frame.Value.Blueprint);
            var (sx, sz) = StructureFeature.Point(deed.X, deed.Z,
                frame.Value.SizeX, frame.Value.SizeZ, deed.Rotation,
                piece.X - ix + ex, piece.Z - iz + ez);
            var baseY = BuildingFurniture.BaseYFor(frame.Value.Blueprint, piece.Upper);
            yield return (piece.Asset,
                new Vector3(sx, deed.GroundY + 1 + baseY
                    + BuildingFurniture.DrawLift(a, frame.Value.Blueprint, piece.Upper), sz),
                Upper: false, Rotation: (deed.Rotation + piece.Rotation) & 3);
        }
    }

    public void Restore()
    {
        foreach (var deed in _deeds.Values)
            Stamp(deed);
    }

    public void Stamp(SavedHome deed)
    {
        if (!WritesBlocks) return;
        foreach (var piece in deed.Furniture)
        {
            foreach (var (x, y, z) in ClipFor(deed, piece))
            {
                // Clip only fills cells that are not solid, so blocks already built there are not
                // overwritten.
                var standing = Standing(x, y, z);
                if (!standing.IsSolid()) _world.SetBlock(x, y, z, BlockType.Clip);
            }
            // The light: published as Glow, the lantern's own kind.
            foreach (var (x, y, z) in GlowFor(deed, piece))
                _world.SetBlock(x, y, z, BlockType.Glow);
        }
    }

    /// <summary>
    /// The STANDING world read: when set it is asked instead of the block grid.
    /// </summary>
    public Func<int, int, int, BlockType>? StandingBlock { get; set; }

    /// <summary>Whether stamping and unstamping write blocks at all.</summary>
    public bool WritesBlocks { get; set; } = true;

    private BlockType Standing(int x, int y, int z) =>
        StandingBlock?.Invoke(x, y, z) ?? _world.GetBlock(x, y, z);

    private void Unstamp(SavedHome deed, SavedFurniture placed)
    {
        if (!WritesBlocks) return;
        foreach (var (x, y, z) in ClipFor(deed, placed))
        {
            // Only blocks still Clip are cleared, so anything built on the cell since is kept.
            if (Standing(x, y, z) == BlockType.Clip)
                _world.SetBlock(x, y, z, BlockType.Air);
        }
        // Only what is still Glow is cleared - an unguarded clear would delete
        // any block built on that cell since, the same as the clip one.
        foreach (var (x, y, z) in GlowFor(deed, placed))
        {
            if (Standing(x, y, z) == BlockType.Glow)
                _world.SetBlock(x, y, z, BlockType.Air);
        }
    }

    // The saved form: which home sits where, and which ones you own.
    public void CaptureTo(List<SavedHome> into, List<string>? bought = null)
    {
        into.AddRange(_deeds.Values);
        // Sorted by X and then Z so the same set always saves in the same order; each entry is
        // written as "x,z".
        bought?.AddRange(_everBought.OrderBy(h => h.X).ThenBy(h => h.Z).Select(h => $"{h.X},{h.Z}"));
    }

    public void RestoreFrom(IEnumerable<SavedHome> saved, IEnumerable<string>? bought = null)
    {
        // Deeds replace the current state. Every deed also counts as bought, so saves that have no
        // bought list still work.
        _deeds.Clear();
        _everBought.Clear();
        foreach (var deed in saved)
        {
            _deeds[(deed.X, deed.Z)] = deed;
            _everBought.Add((deed.X, deed.Z));   // an owned home is a bought one
        }
        foreach (var pair in bought ?? [])
        {
            var p = pair.Split(',');
            // Entries that do not parse as two integers are skipped.
            if (p.Length == 2 && int.TryParse(p[0], out var hx) && int.TryParse(p[1], out var hz))
                _everBought.Add((hx, hz));
        }
    }
}
