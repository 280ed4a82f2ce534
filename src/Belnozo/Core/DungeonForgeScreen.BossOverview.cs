/*
 * Draws the Dungeon tab's 3D overview and holds the helpers behind the boss controls. LayoutFor
 * assembles the blueprint into a layout and caches it by a fingerprint of its rooms, and each
 * rebuild also reduces every room's cells to coarse averaged-colour blocks. Each frame
 * DrawOverview fits the view around the layout bounds and queues boxes through AddBox: floor
 * slabs, shells, blocks, props, doorways and socket chips. EmitFacets then depth-sorts the queued
 * faces, paints them and wires up the hovered clickable face. FitView has to run before any AddBox
 * or View call, because projection reads the _centre, _viewScale and _viewOrigin it sets, along
 * with _yaw, _pitch and _zoom. The boss helpers build labels and cycle the weapon and off-hand
 * overrides, and OverrideStep draws a -/+ control for an optional number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>
/// The Dungeon tab. A dungeon is a chain of rooms joined by their matching sockets, and the overview
/// draws every room where it assembles.
/// </summary>
public sealed partial class DungeonForgeScreen : IForgeTab
{
    public event Action<string>? StartInstanceRequested;

    public event Action<string>? StartBossFightRequested;

    /// <summary>
    /// One number with a button on each side: - steps it down by <paramref name="small"/> and clears
    /// it once it would reach zero, + steps it up by <paramref name="small"/>, or starts an unset
    /// <paramref name="value"/> at <paramref name="big"/>.
    /// </summary>
    private void OverrideStep(float x, float y, string name, float? value, Action<float?> set, float small, float big)
    {
        _w.Button(x, y, 14, 14, "-", () =>
        {
            // The minus button does nothing while the value is unset. With small 0.5, a value of 1
            // steps to 0.5, and 0.5 clears to null because 0 is not above zero.
            if (value is { } current) set(current - small <= 0f ? null : current - small);
        }, Widgets.PanelLight, true);
        // An unset value shows "-" in the dim colour, and a set one shows at most one decimal
        // place.
        _w.LabelCentred(x + 46, y + 3, 1, name + " " + (value?.ToString("0.#") ?? "-"), value is null ? Widgets.Dim : Widgets.White);
        // With small 0.5 and big 2, an unset value goes to 2 and then 2.5, 3 and so on.
        _w.Button(x + 78, y, 14, 14, "+", () => set((value ?? 0f) + (value is null ? big : small)), Widgets.PanelLight, true);
    }

    /// <summary>
    /// The four fixed ids come first, followed by every mob that is either not an NPC or a hostile
    /// NPC, minus world bosses. Distinct keeps the first occurrence, so the fixed ids stay at the
    /// front, and empty ids are dropped.
    /// </summary>
    private List<string> MobRoster() => new List<string> { "wolf", "slime", "skeleton", "brute" }
        .Concat(_mobs.All.Where(m => !m.IsNpc || m.Hostile).Where(m => !m.IsWorldBoss).Select(m => m.Id))
        .Where(id => !string.IsNullOrEmpty(id)).Distinct().ToList();

    private List<ItemDefinition> WeaponRoster() => CardWeapons.Roster(_items);

    private string BossWeaponLabel(DungeonBoss boss) =>
        CardWeapons.Label(_items, boss.Override, BossDesign(boss));

    /// <summary>
    /// Truncates to 16 characters and upper-cases with the invariant culture.
    /// </summary>
    private static string Cut(string name)
        => name.Length <= 16 ? name.ToUpperInvariant() : name[..16].ToUpperInvariant();

    private MobGrip? BossOffHandGrip(DungeonBoss boss)
    {
        var design = BossDesign(boss);
        // A boss whose mob has no blueprint has no off-hand grip.
        return design is null ? null : MobArms.OffHandGrip(design);
    }

    /// <summary>
    /// The off-hand the boss carries: the override's own item wins, the blueprint's off-hand shows
    /// when there is none.
    /// </summary>
    private string BossOffHandLabel(DungeonBoss boss)
    {
        var carried = boss.Override.OffHandItemId;
        if (!string.IsNullOrEmpty(carried))
        {
            var item = _items.Find(carried);
            // If the override's id is not a known item, the id itself is shown.
            return item is null ? Cut(carried) : Cut(item.Name);
        }
        var design = BossDesign(boss)?.OffHandItemId;
        if (string.IsNullOrEmpty(design)) return "EMPTY";
        var definition = _items.Find(design);
        // A blueprint off-hand whose id does not resolve is shown without a name.
        return definition is null ? "AS DESIGNED" : "AS DESIGNED - " + Cut(definition.Name);
    }

    /// <summary>
    /// Steps the off-hand override through the weapon roster and back round to empty.
    /// </summary>
    private void WalkBossOffHand(DungeonBoss boss, int step)
    {
        var weapons = WeaponRoster();
        if (weapons.Count == 0) return;
        var id = boss.Override.OffHandItemId;
        // Positions are 0 for empty and i + 1 for weapons[i], matched ignoring case. An id missing
        // from the roster gives FindIndex -1, so it is treated as empty.
        int at = string.IsNullOrEmpty(id) ? 0 : weapons.FindIndex(i => string.Equals(i.Id, id, StringComparison.OrdinalIgnoreCase)) + 1;
        int count = weapons.Count + 1;
        // The double modulo keeps negative steps in range. With three weapons, count is 4, so
        // stepping -1 from empty gives ((-1 % 4) + 4) % 4 = 3, which is the last weapon.
        at = ((at + step) % count + count) % count;
        boss.Override.OffHandItemId = at == 0 ? null : weapons[at - 1].Id;
    }

    private void WalkBossWeapon(DungeonBoss boss, int step) => CardWeapons.Walk(_items, boss.Override, step);

    private MobBlueprint? BossDesign(DungeonBoss boss) => CardWeapons.Design(_mobs, boss.Mob);

    private bool BossHasHands(DungeonBoss boss)
    {
        var design = BossDesign(boss);
        // A mob with no blueprint counts as able to hold a weapon.
        return design is null || MobArms.CanHoldWeapon(design);
    }

    /// <summary>
    /// The bound room's own interior height, or 0 where the boss names no bound room.
    /// </summary>
    private int BossRoomHeight(DungeonBlueprint open, DungeonBoss boss)
    {
        // Returns 0 both for an out-of-range room index and for a room reference that does not
        // resolve.
        if (boss.Room >= 0 && boss.Room < open.Rooms.Count
            && _rooms.Find(open.Rooms[boss.Room].Ref) is { } bound)
            return bound.InteriorY;
        return 0;
    }

    private string MobLabel(string reference)
    {
        var name = _mobs.Find(reference)?.Name ?? reference;
        return name.Length <= 16 ? name.ToUpperInvariant() : name[..16].ToUpperInvariant();
    }

    private string LootLabel(string id)
    {
        var wildcard = LootTable.Wildcard(id);
        // A non-null wildcard means the id is a rolled entry rather than an item, and an empty
        // wildcard reads as a plain random roll. Item names here are cut at 17 characters, not 16.
        if (wildcard is not null) return wildcard.Length == 0 ? "RANDOM ROLL" : "A ROLLED " + wildcard.ToUpperInvariant();
        var name = _items.Find(id)?.Name ?? id;
        return name.Length <= 17 ? name.ToUpperInvariant() : name[..17].ToUpperInvariant();
    }

    private void DigestOverviewBlocks(DungeonLayout layout)
    {
        _overviewBlocks.Clear();
        // Cells are binned 4 wide along X and Z and 2 high along Y. The +1 before the Y shift
        // pairs with the -1 below, so a cell at (5, 2, 9) lands in bin (1, 1, 2), whose box starts
        // one block below its row pair.
        const int column = 4;
        const int cell = 2;
        foreach (var placed in layout.Rooms)
        {
            var bins = new Dictionary<(int x, int y, int z), (Vector3 colour, int count)>();
            foreach (var asset in placed.Room.Cells)
            {
                // Cells whose block is 0 add nothing to any bin.
                if (asset.Block == 0) continue;
                var key = (asset.X >> 2, (asset.Y + 1) >> 1, asset.Z >> 2);
                var colour = Blocks.Palette[(int)asset.Block];
                // Each bin keeps a summed colour and a count, and the averaged colour is produced
                // below as sum / count.
                bins[key] = bins.TryGetValue(key, out var bin) ? (bin.colour + colour, bin.count + 1) : (colour, 1);
            }
            // The X and Z maxima are clamped to the room interior so edge bins don't overhang the
            // room. Y is not clamped.
            foreach (var ((bx, by, bz), (sum, count)) in bins)
                _overviewBlocks.Add((
                    new Vector3(placed.X + bx * column, placed.Y - 1 + by * cell, placed.Z + bz * column),
                    new Vector3(placed.X + Math.Min(placed.Room.InteriorX, bx * column + column), placed.Y - 1 + by * cell + cell,
                        placed.Z + Math.Min(placed.Room.InteriorZ, bz * column + column)),
                    sum / count));
        }
    }

    /// <summary>
    /// Rotates by yaw about the vertical axis and then tilts by pitch. Screen X comes from the
    /// first horizontal component and screen Y from the tilted height. The returned Z, which
    /// TowardCamera also computes for normals, is the sort depth: larger means nearer the camera.
    /// </summary>
    private Vector3 ToView(Vector3 p)
    {
        var cy = MathF.Cos(_yaw);
        var sy = MathF.Sin(_yaw);
        var cp = MathF.Cos(_pitch);
        var sp = MathF.Sin(_pitch);
        var depth = p.X * cy + p.Z * sy;
        var right = -p.X * sy + p.Z * cy;
        return new Vector3(depth, p.Y * cp - right * sp, right * cp + p.Y * sp);
    }

    /// <summary>
    /// View Y points up, so it is subtracted to match screen coordinates, which grow downward.
    /// </summary>
    private Vector2 Project(Vector3 view) => new(
        _viewOrigin.X + view.X * _viewScale,
        _viewOrigin.Y - view.Y * _viewScale);

    /// <summary>
    /// Fits a sphere of the given radius around the centre into the area, scaled by the zoom, so the
    /// framing doesn't change as the camera turns.
    /// </summary>
    private void FitView(Vector3 centre, float radius, float x, float y, float w, float h)
    {
        _viewport = (x, y, w, h);
        // The radius is floored at 6 so a tiny layout isn't blown up. For example, a 400x300 area
        // with radius 10 and zoom 1 gives 300 / 20 = 15 pixels per unit.
        _viewScale = MathF.Min(w, h) / (2 * MathF.Max(6, radius)) * _zoom;
        _viewOrigin = new Vector2(x + w * 0.5f, y + h * 0.5f);
        _centre = centre;
    }

    /// <summary>
    /// Coordinates are taken relative to the centre stored by the last FitView.
    /// </summary>
    private Vector3 View(float px, float py, float pz) => ToView(new Vector3(px, py, pz) - _centre);

    private float TowardCamera(float nx, float ny, float nz)
    {
        var cy = MathF.Cos(_yaw);
        var sy = MathF.Sin(_yaw);
        var cp = MathF.Cos(_pitch);
        var sp = MathF.Sin(_pitch);
        var right = -nx * sy + nz * cy;
        return ny * sp + right * cp;
    }

    private void AddBox(Vector3 min, Vector3 max, Vector4 fill, bool outline = false, Action? click = null, Action? rightClick = null,
        float depthBias = 0, bool skipTop = false)
    {
        Span<Vector3> corners = stackalloc Vector3[8]
        {
            View(min.X, min.Y, min.Z), View(max.X, min.Y, min.Z),
            View(max.X, min.Y, max.Z), View(min.X, min.Y, max.Z),
            View(min.X, max.Y, min.Z), View(max.X, max.Y, min.Z),
            View(max.X, max.Y, max.Z), View(min.X, max.Y, max.Z),
        };
        // Each face lists its corner indices, a shade factor multiplied into RGB (top 1.0, bottom
        // 0.45, X sides 0.64, Z sides 0.82) and its outward normal.
        ReadOnlySpan<(int a, int b, int c, int d, float fake, int nx, int ny, int nz)> faces =
        [
            (4, 5, 6, 7, 1.00f, 0, 1, 0),
            (3, 2, 1, 0, 0.45f, 0, -1, 0),
            (1, 2, 6, 5, 0.64f, 1, 0, 0),
            (3, 0, 4, 7, 0.64f, -1, 0, 0),
            (2, 3, 7, 6, 0.82f, 0, 0, 1),
            (0, 1, 5, 4, 0.82f, 0, 0, -1),
        ];
        foreach (var face in faces)
        {
            var (a, b, c, d, fake, nx, ny, nz) = face;
            // Faces whose normal does not point toward the camera are culled, so at most three
            // faces of a box are queued.
            if (TowardCamera(nx, ny, nz) <= 0) continue;
            // skipTop is used for room shells so their open top doesn't veil the room's contents.
            if (skipTop && ny > 0) continue;
            var quad = new[] { Project(corners[a]), Project(corners[b]), Project(corners[c]), Project(corners[d]) };
            // Depth is the mean view Z of the four corners plus the bias. A negative bias sorts
            // the face further back, and a large positive one sorts it in front.
            var depth = (corners[a].Z + corners[b].Z + corners[c].Z + corners[d].Z) * 0.25f + depthBias;
            _facets.Add(new Facet(depth, quad,
                new Vector4(fill.X * fake, fill.Y * fake, fill.Z * fake, fill.W),
                outline, click, rightClick));
        }
    }

    /// <summary>
    /// Paints every queued facet far to near, so a nearer one paints over what's behind it, then
    /// takes the chip under the pointer, the nearest that has one.
    /// </summary>
    private void EmitFacets()
    {
        // The ascending sort paints far faces first, and the loop below searches from the nearest
        // end.
        _facets.Sort((a, b) => a.Depth.CompareTo(b.Depth));
        int over = -1;
        for (int i = _facets.Count - 1; i >= 0; i--)
        {
            // Faces with no handlers are skipped rather than stopping the search, so a plain face
            // in front never blocks a clickable one behind it.
            if (_facets[i].Click is null && _facets[i].RightClick is null) continue;
            if (Widgets.InQuad(_facets[i].Quad, _w.Mouse)) { over = i; break; }
        }

        for (int i = 0; i < _facets.Count; i++)
        {
            var facet = _facets[i];
            var fill = facet.Fill;
            if (i == over)
                fill = new Vector4(MathF.Min(1f, fill.X + 0.18f), MathF.Min(1f, fill.Y + 0.18f), MathF.Min(1f, fill.Z + 0.18f), fill.W);
            _w.Ui.Polygon(facet.Quad[0], facet.Quad[1], facet.Quad[2], facet.Quad[3], fill);
            if (facet.Outline)
            {
                var outline = new Vector4(0, 0, 0, 0.3f);
                for (int e = 0; e < 4; e++)
                    _w.Ui.Line(facet.Quad[e], facet.Quad[(e + 1) & 3], 1f, outline);
            }
            if (i == over)
            {
                // Only the hovered face registers hot areas, so each frame has at most one click
                // target.
                if (facet.Click is not null) _w.HotQuad(facet.Quad, facet.Click);
                if (facet.RightClick is not null) _w.HotQuadRight(facet.Quad, facet.RightClick);
            }
        }
        // Queued labels are drawn after every face, so they sit on top, and they are cleared for
        // the next frame.
        foreach (var (at, text, color) in _labels) _w.LabelCentred(at.X, at.Y, 1, text, color);
        _labels.Clear();
    }

    private DungeonLayout LayoutFor(DungeonBlueprint open)
    {
        string key = ForgeChrome.Fingerprint(open.Rooms);
        // The layout is rebuilt only when the room fingerprint changes. The fixed seed 42 resolves
        // the same rooms to the same placements on each rebuild.
        if (_layoutCache is null || _layoutKey != key)
        {
            _layoutCache = DungeonLayout.Assemble(open, r => DungeonPlacementSource.Resolve(r, new StructureRandom(42)));
            _layoutKey = key;
            // The block digest is rebuilt together with the cached layout so the two always match.
            DigestOverviewBlocks(_layoutCache);
        }
        return _layoutCache;
    }

    /// <summary>
    /// Boxes for every room's furniture and for each chest at its marker, placed where the room
    /// lands in the layout.
    /// </summary>
    private List<(Vector3 Min, Vector3 Max, Vector4 Color)> FeaturePropsLocal(DungeonLayout layout, DungeonBlueprint open)
    {
        var props = new List<(Vector3 Min, Vector3 Max, Vector4 Color)>();
        // Boxes are sized by asset and stand on y with the asset's full height. A turn of 90 or
        // 270 swaps the X and Z half-extents.
        void Cell(string asset, float x, float y, float z, Vector4 tone, int turn)
        {
            var size = asset switch
            {
                AssetCatalog.Island => new Vector3(4, 1, 4),
                AssetCatalog.Altar => new Vector3(2, 1, 2),
                _ => new Vector3(1, 1, 1),
            };
            var half = size / 2;
            var across = turn is 90 or 270;
            var width = across ? half.Z : half.X;
            var depth = across ? half.X : half.Z;
            props.Add((new Vector3(x - width, y, z - depth), new Vector3(x + width, y + half.Y * 2, z + depth), tone));
        }
        foreach (var placed in layout.Rooms)
        {
            foreach (var furniture in placed.Room.Furniture)
                Cell(furniture.AssetId, placed.X + furniture.X + 0.5f, placed.Y + Math.Max(0, furniture.Y),
                    placed.Z + furniture.Z + 0.5f, new Vector4(0.6f, 0.5f, 0.35f, 0.9f), 0);
        }
        foreach (var chest in open.Chests)
        {
            // A chest index counts into the assembled layout's rooms, and chests with an
            // out-of-range room or marker are skipped.
            if (chest.Room < 0 || chest.Room >= layout.Rooms.Count) continue;
            var placed = layout.Rooms[chest.Room];
            if (chest.Marker < 0 || chest.Marker >= placed.Room.Markers.Count) continue;
            var marker = placed.Room.Markers[chest.Marker];
            // A chest sits one block below its marker, never under the room's floor.
            Cell(chest.AssetFor(marker), placed.X + marker.X + 0.5f, placed.Y + Math.Max(0, marker.Y - 1), placed.Z + marker.Z + 0.5f,
                new Vector4(0.95f, 0.78f, 0.25f, 0.95f), marker.Rotation);
        }
        return props;
    }

    private void DrawOverview(float x, float y, float w, float h, DungeonBlueprint open)
    {
        _w.Frame(x, y, w, h);
        var layout = LayoutFor(open);
        // Lever pruning runs on every draw, even when nothing assembles.
        PruneLevers(layout);
        if (layout.Rooms.Count == 0)
        {
            _w.LabelCentred(x + w * 0.5f, y + h * 0.5f, 1, "NOTHING ASSEMBLES YET", Widgets.Dim);
            return;
        }
        var centre = new Vector3((layout.MinX + layout.MaxX) * 0.5f,
            (layout.MinY + layout.MaxY) * 0.5f, (layout.MinZ + layout.MaxZ) * 0.5f);
        // Only the horizontal extents feed the radius. A 40x20 footprint gives 40 * 0.62 = 24.8.
        float radius = MathF.Max(layout.MaxX - layout.MinX, layout.MaxZ - layout.MinZ) * 0.62f;
        FitView(centre, radius, x + 6, y + 6, w - 12, h - 12);
        _facets.Clear();
        for (int i = 0; i < layout.Rooms.Count; i++)
        {
            var placed = layout.Rooms[i];
            int captured = i;
            bool selected = i == _selectedRoom;
            var colour = TypeColours.GetValueOrDefault(placed.Room.Type, new Vector3(0.5f, 0.5f, 0.55f));
            if (selected) colour = Vector3.Lerp(colour, Vector3.One, 0.35f);
            // Pushes the floor slab back by half the room's footprint as seen along the current
            // yaw, so blocks and props standing on it sort in front. At yaw 0 this is -0.5 *
            // InteriorZ * cos(pitch).
            float depthBias = -0.5f * (placed.Room.InteriorX * MathF.Abs(MathF.Sin(_yaw))
                + placed.Room.InteriorZ * MathF.Abs(MathF.Cos(_yaw))) * MathF.Cos(_pitch);
            // A room is a floor slab under its box and a faint shell around it. Clicking the floor
            // selects the room.
            AddBox(new Vector3(placed.X, placed.Y - 1, placed.Z),
                new Vector3(placed.X + placed.Room.InteriorX, placed.Y, placed.Z + placed.Room.InteriorZ),
                new Vector4(colour, selected ? 1f : 0.9f), true,
                () => _selectedRoom = captured, null, depthBias);
            // The shell is nearly transparent, has no click handler and is drawn without its top.
            AddBox(new Vector3(placed.X, placed.Y, placed.Z),
                new Vector3(placed.X + placed.Room.InteriorX, placed.Y + placed.Room.InteriorY,
                    placed.Z + placed.Room.InteriorZ),
                new Vector4(colour, 0.1f), true, null, null, skipTop: true);
        }
        foreach (var (min, max, color) in _overviewBlocks)
            AddBox(min, max, new Vector4(color, 0.95f), false, null, null);
        foreach (var prop in FeaturePropsLocal(layout, open))
            AddBox(prop.Min, prop.Max, prop.Color, true, null, null);
        foreach (var door in layout.Doorways)
            AddBox(new Vector3(door.X0, door.Y0, door.Z0), new Vector3(door.X1 + 1, door.Y1 + 1, door.Z1 + 1),
                new Vector4(0.75f, 0.72f, 0.62f, 0.9f), false, null, null);

        // Every free socket of the chosen room becomes a chip to add the room it fits onto, so a
        // dungeon is grown by filling sockets rather than by guessing blocks on a grid.
        var addChips = new List<Vector3>();
        // Chips appear only when every blueprint room assembled, because the selected index is
        // used to read both the blueprint's rooms and the layout's rooms.
        if (layout.Rooms.Count == open.Rooms.Count && _selectedRoom >= 0 && _selectedRoom < layout.Rooms.Count)
        {
            var used = new HashSet<string>();
            for (int r = 0; r < open.Rooms.Count; r++)
                foreach (var (wall, room) in open.Rooms[r].Sockets)
                {
                    // A wall counts as used if the selected room has a socket on it, or if another
                    // room's socket points to the selected room from the opposite side.
                    if (r == _selectedRoom) used.Add(wall.ToLowerInvariant());
                    if (room == _selectedRoom) used.Add(DungeonLayout.Opposite(wall));
                }
            var target = layout.Rooms[_selectedRoom];
            var centreTile = new Vector3(target.X + target.Room.InteriorX * 0.5f,
                target.Y + target.Room.InteriorY * 0.5f, target.Z + target.Room.InteriorZ * 0.5f);
            // Each chip centre sits 6 units beyond a face. "down" uses -7 because the floor slab
            // reaches one unit below the room.
            var candidates = new (string Wall, Vector3 At)[]
            {
                ("north", new Vector3(centreTile.X, centreTile.Y, target.Z + target.Room.InteriorZ + 6)),
                ("south", new Vector3(centreTile.X, centreTile.Y, target.Z - 6)),
                ("east", new Vector3(target.X + target.Room.InteriorX + 6, centreTile.Y, centreTile.Z)),
                ("west", new Vector3(target.X - 6, centreTile.Y, centreTile.Z)),
                ("up", new Vector3(centreTile.X, target.Y + target.Room.InteriorY + 6, centreTile.Z)),
                ("down", new Vector3(centreTile.X, target.Y - 7, centreTile.Z)),
            };
            foreach (var (wall, at) in candidates)
            {
                if (used.Contains(wall)) continue;
                int captured = _selectedRoom;
                string capturedWall = wall;
                AddBox(at - new Vector3(3, 3, 3), at + new Vector3(3, 3, 3),
                    new Vector4(0.30f, 0.75f, 0.38f, 0.95f), true,
                    () => AddRoomOn(captured, capturedWall), null, depthBias: 1e9f);
                addChips.Add(at);
            }
        }

        EmitFacets();
        foreach (var at in addChips)
        {
            // The "+" marks are drawn after the faces so they sit on top of their chips.
            var p = Project(View(at.X, at.Y, at.Z));
            _w.LabelCentred(p.X, p.Y - 5, 2, "+", Widgets.White);
        }
        for (int i = 0; i < layout.Rooms.Count; i++)
        {
            var placed = layout.Rooms[i];
            // Each room label sits 2 units above the centre of the room's top.
            var label = Project(View(placed.X + placed.Room.InteriorX * 0.5f, placed.Y + placed.Room.InteriorY + 2,
                placed.Z + placed.Room.InteriorZ * 0.5f));
            _w.LabelCentred(label.X, label.Y, 1, $"{i}. {placed.Room.Name.ToUpperInvariant()}",
                i == _selectedRoom ? Widgets.Accent : Widgets.Dim);
        }
        _w.Label(x + 8, y + h - 16, 1, "CLICK A ROOM - ARROWS SHIFT IT (UP/DOWN = LEVELS, CTRL = X6) - + HANGS A NEW ROOM - DRAG ORBITS - WHEEL ZOOMS",
        Widgets.Dim);
        // At most the first two layout problems are shown.
        foreach (var problem in layout.Problems.Take(2))
            _w.Label(x + 8, y + 6, 1, problem.ToUpperInvariant(), Widgets.Danger);
    }
}
