using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>
/// The home forge: the deed card's FURNISH. An owned home's floor plan, one storey at a time, with
/// the furniture the bag carries on a shelf beside it. Click the floor to set the picked piece down
/// with its corner there, right click a piece of yours to lift it, scroll to turn the piece (or to
/// run the shelf, over the shelf). Nothing is kept until DONE: the game is handed the deed and the
/// new arrangement, and the pieces it took leave the bag only when the game settles them.
///
/// The home's own fittings, the ones its design was drawn with, stand on the plan too; they can be
/// worked round but never lifted.
/// </summary>
public sealed class HomeForgeScreen
{
    private const float PanelW = 900f, PanelH = 580f;
    private const float PlanW = 560f, PlanH = 440f;
    private const float ShelfW = 260f;

    private static readonly Vector4 FloorFill = new(0.16f, 0.17f, 0.21f, 1f);
    private static readonly Vector4 FixedFill = new(0.30f, 0.27f, 0.22f, 1f);
    private static readonly Vector4 MineFill = new(0.30f, 0.52f, 0.74f, 1f);
    private static readonly Vector4 GhostFits = new(0.37f, 0.75f, 0.47f, 0.55f);
    private static readonly Vector4 GhostRefused = new(0.89f, 0.43f, 0.40f, 0.55f);

    private readonly Widgets _w;
    private readonly AssetDatabase _assets;

    private SavedHome? _deed;
    private Player? _player;
    private FreeBuilding? _design;

    /// <summary>The design's own fittings lead its furniture list; the deed's pieces follow them.</summary>
    private int _fixedCount;

    /// <summary>Each asset's pieces the deed held when the forge opened.</summary>
    private readonly Dictionary<string, int> _before = new();

    /// <summary>What can be set down: each asset and how many of it are to hand.</summary>
    private readonly List<(AssetBlueprint Print, int Have)> _shelf = new();
    private string? _picked;
    private int _shelfTop;
    private int _rotation;
    private bool _upper;
    private string _status = "";

    private Vector2 _pointer;
    private (int X, int Z)? _hover;
    private (float X, float Y, float W, float H) _shelfBox;

    public HomeForgeScreen(Widgets widgets, AssetDatabase assets)
    {
        _w = widgets;
        _assets = assets;
    }

    /// <summary>DONE: the deed and the pieces it is to hold now, the home's own fittings left out.</summary>
    public event Action<SavedHome, List<BuildingFurnitureItem>>? Finished;

    /// <summary>
    /// Every floor cell drawn last frame, by column and row: its centre on screen, whether it is
    /// open floor with nothing standing on it, and whether a piece of the deed's stands over it.
    /// Filled only when a caller has supplied a dictionary.
    /// </summary>
    internal Dictionary<(int X, int Z), (Vector2 At, bool Open, bool Taken)>? FloorSeen { get; set; }

    /// <summary>What the screen is currently saying, for checks to read.</summary>
    internal string StatusForChecks => _status;

    /// <summary>Opens the forge on a deed, with the player whose bag fills the shelf.</summary>
    public void Open(SavedHome deed, Player player)
    {
        _deed = deed;
        _player = player;
        _upper = false;
        _rotation = 0;
        _shelfTop = 0;
        _hover = null;
        _before.Clear();
        foreach (var piece in deed.Furniture)
            _before[piece.Asset] = _before.GetValueOrDefault(piece.Asset) + 1;

        _design = BuildingDesign.ResolveDesign(deed.Home) is { } print ? FreeBuilding.Open(print) : null;
        if (_design == null)
        {
            _fixedCount = 0;
            _shelf.Clear();
            _status = "THIS HOME HAS NO PLAN TO FURNISH";
            return;
        }
        _fixedCount = _design.Furniture.Count;
        // Kept as they were saved, unchecked: a piece the plan would refuse now still stands.
        _design.KeepFurniture(_design.Furniture.Concat(deed.Furniture.Select(f => new BuildingFurnitureItem
        {
            AssetId = f.Asset, X = f.X, Z = f.Z, Rotation = f.Rotation, Upper = f.Upper,
        })).ToList());
        RefreshShelf();
        _picked = _shelf.Count > 0 ? _shelf[0].Print.Id : null;
        _status = _shelf.Count > 0
            ? "CLICK THE FLOOR TO SET A PIECE DOWN - RIGHT CLICK YOUR PIECE TO LIFT IT"
            : "YOUR BAG CARRIES NO FURNITURE - RIGHT CLICK YOUR PIECE TO LIFT IT";
    }

    /// <summary>The deed's pieces as they stand in the forge now.</summary>
    private IEnumerable<BuildingFurnitureItem> Mine => _design?.Furniture.Skip(_fixedCount) ?? [];

    /// <summary>How many more of an asset the arrangement holds than the deed did: taken from the bag
    /// when positive, handed back when negative.</summary>
    private int Net(string asset) =>
        Mine.Count(f => string.Equals(f.AssetId, asset, StringComparison.Ordinal)) - _before.GetValueOrDefault(asset);

    private void RefreshShelf()
    {
        _shelf.Clear();
        if (_player == null) return;
        foreach (var print in _assets.All)
        {
            if (Items.Relics.Is(print.Id)) continue;
            int have = HomesteadOffice.AssetsInBag(_player, print.Id) - Net(print.Id);
            if (have > 0) _shelf.Add((print, have));
        }
        _shelfTop = Math.Clamp(_shelfTop, 0, Math.Max(0, _shelf.Count - ShelfRows));
    }

    private int ShelfRows => (int)((PlanH - 40f) / Widgets.RowHeight);

    private AssetBlueprint? Picked =>
        _shelf.FirstOrDefault(s => string.Equals(s.Print.Id, _picked, StringComparison.Ordinal)).Print;

    /// <summary>
    /// The bag settled against the arrangement handed on at DONE: the pieces set down leave it, the
    /// pieces lifted come back to it.
    /// </summary>
    public void Settle()
    {
        if (_player == null || _design == null) return;
        var assets = _before.Keys.Concat(Mine.Select(f => f.AssetId)).Distinct(StringComparer.Ordinal).ToList();
        foreach (var asset in assets)
        {
            int net = Net(asset);
            for (var left = net; left > 0;)
            {
                var stack = _player.Inventory.Items.FirstOrDefault(i =>
                    i.Category == ItemCategory.Asset && string.Equals(i.Asset, asset, StringComparison.Ordinal) && i.Count > 0);
                if (stack == null) break;
                left -= _player.Inventory.TakeFrom(stack, left);
            }
            for (var back = -net; back > 0; back--)
            {
                var piece = ItemDefinition.NewAsset(asset, _assets.Find(asset)?.Name ?? asset);
                piece.Count = 1;
                _player.Inventory.TryAdd(piece);
            }
        }
        _before.Clear();
        foreach (var piece in Mine)
            _before[piece.AssetId] = _before.GetValueOrDefault(piece.AssetId) + 1;
    }

    private void Done()
    {
        if (_deed == null || _design == null) return;
        Finished?.Invoke(_deed, Mine.Select(f => f.Copy()).ToList());
    }

    /// <summary>Sets the picked piece down with its corner at a cell of the storey shown.</summary>
    private void Place(int x, int z)
    {
        if (_design == null) return;
        if (Picked is not { } print) { _status = "PICK A PIECE FROM THE SHELF FIRST"; return; }
        if (!_design.PlaceFurniture(print.Id, x, z, _rotation, _upper, out var why))
        {
            _status = why ?? "IT WILL NOT STAND THERE";
            return;
        }
        _status = $"{print.Name.ToUpperInvariant()} SET DOWN";
        RefreshShelf();
        if (Picked == null) _picked = _shelf.Count > 0 ? _shelf[0].Print.Id : null;
    }

    /// <summary>Lifts the deed's piece standing over a cell of the storey shown.</summary>
    private void Lift(int x, int z)
    {
        if (_design == null) return;
        var piece = Mine.LastOrDefault(f => f.Upper == _upper && Covers(f, x, z));
        if (piece == null)
        {
            _status = _design.Furniture.Take(_fixedCount).Any(f => f.Upper == _upper && Covers(f, x, z))
                ? "THAT IS PART OF THE HOME - IT STAYS"
                : "NOTHING OF YOURS STANDS THERE";
            return;
        }
        _design.RemoveFurniture(piece);
        string name = _assets.Find(piece.AssetId)?.Name ?? piece.AssetId;
        _status = $"{name.ToUpperInvariant()} LIFTED";
        RefreshShelf();
        _picked ??= piece.AssetId;
    }

    private bool Covers(BuildingFurnitureItem piece, int x, int z) =>
        piece.X == x && piece.Z == z || _design!.FurnitureClip(piece).Any(c => c.X == x && c.Z == z);

    public void OnPointerDown(Vector2 position) => _w.Click(position);

    public void OnPointerRightDown(Vector2 position) => _w.ClickRight(position);

    public void OnPointerMove(Vector2 position)
    {
        _pointer = position;
        _w.SetMouse(position);
    }

    /// <summary>Over the shelf the wheel runs the list; anywhere else it turns the piece.</summary>
    public void OnScroll(float delta)
    {
        if (delta == 0f) return;
        var (sx, sy, sw, sh) = _shelfBox;
        if (_pointer.X >= sx && _pointer.X < sx + sw && _pointer.Y >= sy && _pointer.Y < sy + sh)
        {
            _shelfTop = Math.Clamp(_shelfTop - Math.Sign(delta), 0, Math.Max(0, _shelf.Count - ShelfRows));
            return;
        }
        _rotation = (_rotation + (delta > 0f ? 1 : 3)) & 3;
    }

    public void Draw(int width, int height)
    {
        if (_deed == null) return;
        FloorSeen?.Clear();
        _w.Dimmer(width, height);
        float x = (width - PanelW) * 0.5f, y = (height - PanelH) * 0.5f;
        _w.Frame(x, y, PanelW, PanelH);

        string title = _deed.Name.Length > 0 ? _deed.Name.ToUpperInvariant() : "YOUR HOME";
        _w.Label(x + 24, y + 18, 2, "FURNISH - " + title, Widgets.White);
        _w.Label(x + 24, y + 40, 1, _upper ? "THE SECOND FLOOR" : "THE GROUND FLOOR", Widgets.Dim);

        float planX = x + 24, planY = y + 64;
        _w.Frame(planX, planY, PlanW, PlanH, Widgets.Fade(Widgets.Panel, 0.6f));
        DrawPlan(planX, planY);
        DrawShelf(x + PanelW - ShelfW - 24, planY);

        _w.Label(x + 24, y + PanelH - 78, 1, _status, Widgets.WarnText);
        float by = y + PanelH - 54;
        if (_design is { HasUpperFloor: true })
            _w.Button(x + 24, by, 180, 36, _upper ? "GROUND FLOOR" : "SECOND FLOOR", () => { _upper = !_upper; _hover = null; });
        _w.Button(x + 216, by, 120, 36, "TURN", () => _rotation = (_rotation + 1) & 3);
        _w.Label(x + 352, by + 14, 1, "ESC LEAVES WITHOUT KEEPING", Widgets.Dim);
        _w.Button(x + PanelW - 224, by, 200, 36, "DONE", Done, Widgets.Good, enabled: _design != null);
    }

    private void DrawPlan(float px, float py)
    {
        _hover = null;
        if (_design?.Bounds() is not { } b) return;
        var floor = _design.FloorColumns(_upper).ToHashSet();
        if (floor.Count == 0) return;
        int cols = b.X1 - b.X0 + 1, rows = b.Z1 - b.Z0 + 1;
        float size = Math.Clamp(MathF.Min((PlanW - 16f) / cols, (PlanH - 16f) / rows), 4f, 28f);
        float ox = px + (PlanW - cols * size) * 0.5f, oz = py + (PlanH - rows * size) * 0.5f;

        var fixedCells = new HashSet<(int, int)>();
        foreach (var piece in _design.Furniture.Take(_fixedCount).Where(f => f.Upper == _upper))
            foreach (var c in _design.FurnitureClip(piece)) fixedCells.Add((c.X, c.Z));
        var mineCells = new HashSet<(int, int)>();
        foreach (var piece in Mine.Where(f => f.Upper == _upper))
        {
            mineCells.Add((piece.X, piece.Z));
            foreach (var c in _design.FurnitureClip(piece)) mineCells.Add((c.X, c.Z));
        }

        foreach (var (cx, cz) in floor)
        {
            float sx = ox + (cx - b.X0) * size, sy = oz + (cz - b.Z0) * size;
            bool mine = mineCells.Contains((cx, cz)), fixedHere = fixedCells.Contains((cx, cz));
            var fill = mine ? MineFill : fixedHere ? FixedFill : FloorFill;
            _w.Ui.Rect(sx + 0.5f, sy + 0.5f, size - 1f, size - 1f, fill);
            int col = cx, row = cz;
            _w.Hot(sx, sy, size, size, () => Place(col, row));
            _w.HotRight(sx, sy, size, size, () => Lift(col, row));
            if (_w.Hovered(sx, sy, size, size)) _hover = (cx, cz);
            if (FloorSeen != null)
                FloorSeen[(cx, cz)] = (new Vector2(sx + size * 0.5f, sy + size * 0.5f), !mine && !fixedHere, mine);
        }

        // The picked piece, as it would stand with its corner under the pointer.
        if (_hover is not { } at || Picked is not { } print) return;
        bool fits = _design.CanPlaceFurniture(print.Id, at.X, at.Z, _rotation, _upper, out _);
        var columns = BuildingDesign.FurnitureCells(print, _rotation)
            .Select(c => (X: at.X + c.X / BuildingDesign.CellsPerBlock, Z: at.Z + c.Z / BuildingDesign.CellsPerBlock)).Distinct();
        foreach (var (gx, gz) in columns)
        {
            if (gx < b.X0 || gx > b.X1 || gz < b.Z0 || gz > b.Z1) continue;
            _w.Ui.Rect(ox + (gx - b.X0) * size, oz + (gz - b.Z0) * size, size, size, fits ? GhostFits : GhostRefused);
        }
    }

    private void DrawShelf(float x, float y)
    {
        _shelfBox = (x, y, ShelfW, PlanH);
        _w.SectionHeading(x, y, ShelfW, "FROM YOUR BAG");
        if (_shelf.Count == 0)
        {
            _w.Label(x, y + 26, 1, "NO FURNITURE IN THE BAG", Widgets.Dim);
            return;
        }
        float ry = y + 24;
        int end = Math.Min(_shelf.Count, _shelfTop + ShelfRows);
        for (int i = _shelfTop; i < end; i++)
        {
            var (print, have) = _shelf[i];
            string id = print.Id;
            bool picked = string.Equals(id, _picked, StringComparison.Ordinal);
            _w.Row(x, ry, ShelfW - 10, print.Name.ToUpperInvariant(), $"X{have}", picked);
            _w.Hot(x, ry, ShelfW - 10, Widgets.RowHeight, () => _picked = id);
            ry += Widgets.RowHeight;
        }
        _w.ScrollTrack(x + ShelfW - 6, y + 24, ShelfRows * Widgets.RowHeight, ShelfRows, _shelf.Count, _shelfTop);
        string turn = _rotation switch { 1 => "A QUARTER TURN", 2 => "HALF TURNED", 3 => "THREE QUARTERS TURNED", _ => "UNTURNED" };
        _w.Label(x, y + PlanH - 16, 1, "THE PIECE STANDS " + turn, Widgets.Dim);
    }
}
