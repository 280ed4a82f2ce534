using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Silk.NET.Input;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;
using FurnitureData = Belnozo.Items.BuildingFurnitureItem;
using BlockType = Belnozo.World.BlockType;

namespace Belnozo.Core;

/// <summary>
/// The POI Forge: the designer's painting table for one point of interest - the camp the hero
/// respawns in and comes home to. Roads are real (the same surface the world editor paints); every
/// building, dungeon door and spawner is a BUILD reference, edited in the BUILD forges and only
/// placed here. Pick a piece, click the ground; a click on an existing piece pulls it back out.
/// </summary>
public sealed partial class PoiForgeScreen : IForgeTab, PoiPieces.IView
{
    void PlaceHeld()
    {
        PoiBlueprint? poi = _open;
        if (poi == null || _cursor == null) return;
        (int cx, int cz) = _cursor.Value;
        switch (_tool)
        {
            case PoiTool.Roads: return; // painted by dragging, not a click
            case PoiTool.Trees: return; // painted by dragging
            case PoiTool.Cliffs: return; // drawn by dragging, like a road
            case PoiTool.Plots: return; // drawn by dragging, like a road
            case PoiTool.Walls:
                // A wall is drawn the way a road used to be - along the ground, one cell a frame -
                // but remembered as a whole line, so the editor and the world draw it alike.
                Snapshot();
                poi.DrawWall(_wallFrom, (cx, cz), false);
                // The end of this frame's segment becomes the start of the next, so a drag makes
                // one connected line rather than separate dots.
                _wallFrom = (cx, cz);
                return;
            case PoiTool.WallGates:
                {
                    // A gate only counts from a spot the WALL also stands on: one floating a cell
                    // off it (or with no wall at all) sits in the ground and never shows. Say so,
                    // instead of silently doing nothing.
                    (PoiBlueprint.WallGateMark mark, _) = poi.WallGateToMark((cx, cz));
                    if (mark == PoiBlueprint.WallGateMark.Ok)
                    {
                        Snapshot();
                        poi.MarkWallGate((cx, cz), false);
                    }
                    else _notice.Show(mark switch
                    {
                        PoiBlueprint.WallGateMark.NoWall => "DRAW THE WALL FIRST - A GATE NEEDS A WALL TO GO THROUGH",
                        PoiBlueprint.WallGateMark.OffTheWall => "A GATE GOES ON THE WALL - CLICK THE LINE",
                        _ => "THERE IS A GATE THERE ALREADY",
                    }, 4f);
                    return;
                }
            case PoiTool.Props:
                {
                    // With no held asset found, the first asset that is not a chest is used; if
                    // every asset is a chest, nothing is placed.
                    AssetBlueprint? asset = _assets.Find(_heldAssetId) ?? _assets.All.FirstOrDefault(a => !a.IsChest);
                    if (asset == null) return;
                    Snapshot();
                    poi.Props.Add(new PoiProp { AssetId = asset.Id, X = cx, Z = cz, Rotation = _heldRotation });
                    return;
                }
            case PoiTool.Chests:
                Snapshot();
                // A freshly placed chest is empty, and a chest holding no loot contains nothing, so
                // stamp it with a loot table that rolls something - done here, once, rather than at
                // open time, so what you look at in the editor is the contents you renders get.
                poi.Chests.Add(new PoiChest { X = cx, Z = cz, Asset = _heldChestId, Rotation = _heldRotation, Loot = new List<LootEntry> { new LootEntry { ItemId = "rolled", Chance = 100f } } });
                return;
            case PoiTool.Spawners:
                Snapshot();
                poi.Spawners.Add(new PoiSpawner { X = cx, Z = cz, Mob = "wolf", Count = 2 });
                return;
            case PoiTool.FoeSpawners:
                // A foe only counts from the npc forge's list, and a person made there may not be
                // a foe: the world ignores that spawner, so refuse the place rather than leave it.
                string? foe = SpawnerFamilies.Foes(_mobs).FirstOrDefault();
                if (foe == null) { _notice.Show("NO NPC FOES YET - MARK A PERSON AS A FOE AT THE MOB FORGE", 4f); return; }
                Snapshot();
                poi.Spawners.Add(new PoiSpawner { X = cx, Z = cz, Mob = foe, Count = 2 });
                return;
            case PoiTool.Boss:
                PlaceTheBoss(poi, _cursor.Value); return;
            case PoiTool.Gates:
                // A fourth road link is refused outright, before any snapshot is taken, so the
                // undo history stays unchanged.
                if (poi.Gates.Count >= 3) { _notice.Show("THREE ROAD LINKS AT MOST - REMOVE ONE FIRST", 4f); return; }
                Snapshot();
                poi.Gates.Add(new PoiCell { X = cx, Z = cz });
                return;
            case PoiTool.Shapes:
                // The shape is stamped over the cells around the click - the click is its centre
                // along the ground - at the height its cells say.
                Snapshot();
                StampShape(poi, cx, cz);
                return;
            case PoiTool.Doors:
                Snapshot();
                // A fresh door points at the first dungeon in the catalogue, or at none when the
                // catalogue is empty.
                DungeonBlueprint? first = _dungeons.All.FirstOrDefault();
                // The door keeps an empty dungeon id when the catalogue is empty.
                poi.Doors.Add(new PoiDungeonDoor { X = cx, Z = cz, Dungeon = first?.Id ?? "" });
                return;
            case PoiTool.Resources:
                Snapshot();
                poi.Resources.Add(new PoiResource { X = cx, Z = cz, Kind = _heldResource, Asset = _heldPitAsset, RingOre = _heldRingOre, RespawnSeconds = 0 });
                return;
            default: // Structures
                if (_held is { } held)
                {
                    Snapshot();
                    poi.Buildings.Add(new PoiBuilding { Structure = held.Structure, X = cx, Z = cz, Rotation = held.Rotation });
                }
                return;
        }
    }

    private void StampShape(PoiBlueprint poi, int ox, int oz)
    {
        foreach (ShapeCell cell in DungeonShapes.Cells(_shape, _stampW, _stampH, _stampD))
        {
            (int dx, int dz) = Turn(cell.X, cell.Z);
            int wx = ox + dx, wz = oz + dz;
            int reach = _open?.EditorReach ?? 160;
            // Cells beyond the editor's reach on either axis are dropped one by one, so a shape
            // stamped near the edge is clipped, not refused. Without an open blueprint the reach
            // is 160.
            if (Math.Abs(wx) > reach || Math.Abs(wz) > reach) continue;
            // A cell lands on its own layer: anything already there goes, shape or block.
            poi.Blocks.RemoveAll(b => b.X == wx && b.Y == cell.Y && b.Z == wz);
            if (!cell.Air) poi.Blocks.Add(new AssetCellData { X = wx, Y = cell.Y, Z = wz, Block = _stampBlock });
        }
    }

    // The pieces are drawn the way they are drawn in the floor forge: the block shape turned a
    // quarter of a turn at a time, the footprint with it. A shape three cells deep and five wide is
    // six the other way round, and a test that held at one direction fell apart at the next.
    private (int X, int Z) Turn(int dx, int dz) => _stampDir switch
    {
        1 => (-dz, dx),
        2 => (-dx, -dz),
        3 => (dz, -dx),
        _ => (dx, dz),
    };

    // ---------------- painting ----------------

    private void PaintAt((int X, int Z) at)
    {
        PoiBlueprint? poi = _open;
        if (poi == null) return;
        switch (_tool)
        {
            case PoiTool.Roads:
                // The brush is the road width: a (brush x brush) square of the ground at the
                // cursor, so a wider road is one drag rather than several.
                int half = _brush / 2;
                // For an even brush the square leans toward the negative side: brush 4 gives half
                // 2, offsets -2..1; brush 3 gives -1..1; brush 1 gives 0..0. A brush of 0 paints
                // nothing.
                for (int dz = -half; dz <= _brush - half - 1; dz++)
                    for (int dx = -half; dx <= _brush - half - 1; dx++)
                    {
                        int cx = at.X + dx, cz = at.Z + dz;
                        if (!poi.Roads.Any(r => r.X == cx && r.Z == cz)) poi.Roads.Add(new PoiCell { X = cx, Z = cz });
                    }
                break;
            case PoiTool.Trees:
                if (!poi.Trees.Any(t => t.X == at.X && t.Z == at.Z)) poi.Trees.Add(new PoiCell { X = at.X, Z = at.Z });
                break;
            case PoiTool.Cliffs:
                if (!poi.Cliffs.Any(c => c.X == at.X && c.Z == at.Z)) poi.Cliffs.Add(new PoiCell { X = at.X, Z = at.Z });
                break;
        }
    }

    private void EraseAt((int X, int Z) at)
    {
        PoiBlueprint? poi = _open;
        if (poi == null) return;
        switch (_tool)
        {
            case PoiTool.Roads:
                // Erasing covers at least the 3x3 around the cursor even with a brush of 1, and a
                // brush of 4 clears a 5x5, a little wider than the square it paints.
                int half = Math.Max(1, _brush / 2);
                poi.Roads.RemoveAll(r => Math.Abs(r.X - at.X) <= half && Math.Abs(r.Z - at.Z) <= half);
                break;
            case PoiTool.Trees:
                poi.Trees.RemoveAll(t => Math.Abs(t.X - at.X) <= 1 && Math.Abs(t.Z - at.Z) <= 1);
                break;
            case PoiTool.Cliffs:
                poi.Cliffs.RemoveAll(c => Math.Abs(c.X - at.X) <= 1 && Math.Abs(c.Z - at.Z) <= 1);
                break;
        }
    }

    private void BuildFacets(PoiBlueprint poi)
    {
        AddPaintedCells(poi.Roads, new Vector4(0.55f, 0.48f, 0.36f, 0.85f), PoiTool.Roads);
        AddPlots(poi);
        AddPaintedCells(poi.Cliffs, new Vector4(0.42f, 0.36f, 0.3f, 0.9f), PoiTool.Cliffs);
        AddTrees(poi);
        int detail = 0;
        int coarse = CoarseFactorFor(poi);
        for (int i = 0; i < poi.Buildings.Count; i++)
        {
            PoiBuilding b = poi.Buildings[i];
            int index = i;
            // Buildings can be picked up only while nothing is held and no tool is
            // active; otherwise they get no right-click.
            detail += AddBuilding(b.Structure, b.X, b.Z, b.Rotation, _held == null && _tool == PoiTool.None ? () =>
            {
                Snapshot();
                // The index is captured per building, so this runs against the list as it stood
                // when the facets were built; the facets are rebuilt before the next click can use
                // a shifted index.
                PoiBuilding gone = poi.Buildings[index];
                poi.Buildings.RemoveAt(index);
                // A badge that kept pointing past it would start an interior on somebody's roof.
                foreach (PoiBoss bs in poi.Bosses)
                    if (bs.Building == index) bs.Building = null;
                    else if (bs.Building > index) bs.Building--;
                // The removed building becomes the held one, with its rotation, so it can be
                // placed again at once.
                _held = (gone.Structure, gone.Rotation);
            } : null, detail < DetailBudget, b.Lift ?? 0, coarse);
        }
        AddGates(poi);
        AddCastleWall(poi);
        AddBlocks(poi);
        AddProps(poi);
        AddChests(poi);
        AddSpawners(poi);
        AddBosses(poi);
        AddDoors(poi);
        AddResources(poi);
        AddGhost(poi);
    }

    // The farther a run is drawn, the bigger its blocks are allowed to get: a forty-square keep as
    // eight hundred cells becomes a hundred. Picked per blueprint - it decides how far the whole toy
    // reaches - and once a shape is eight cells wide it is coarsened on its own, whatever the factor.
    private int CoarseFactorFor(PoiBlueprint poi)
    {
        // The factor is cached against the list of structure names joined in order, so it is
        // recomputed only when a building is added, removed or swapped, not every frame.
        string key = string.Join('|', poi.Buildings.Select(b => b.Structure));
        if (key != _coarseFor)
        {
            _coarseFactor = PoiPieces.CoarseFactor(_ghost, poi.Buildings.Select(b => b.Structure), 16000);
            _coarseFor = key;
        }
        return _coarseFactor;
    }

    private void AddCastleWall(PoiBlueprint poi) => PoiPieces.AddCastleWall(this,
        [.. poi.Walls.Select(c => (c.X, c.Z))],
        [.. poi.WallGates.Select(g => (g.X, g.Z))],
        poi.WallsRuined);

    private void AddPaintedCells(List<PoiCell> cells, Vector4 fill, PoiTool eraseTool)
    {
        Span<Vector3> v = stackalloc Vector3[4];
        foreach (PoiCell c in cells)
        {
            Vector3 p0 = ToView(new Vector3(c.X, 0.05f, c.Z));
            Vector3 p1 = ToView(new Vector3(c.X + 1, 0.05f, c.Z));
            Vector3 p2 = ToView(new Vector3(c.X + 1, 0.05f, c.Z + 1));
            Vector3 p3 = ToView(new Vector3(c.X, 0.05f, c.Z + 1));
            v[0] = p0; v[1] = p1; v[2] = p2; v[3] = p3;
            // The depth is pushed back by 900 so flat ground paint sorts behind every upright
            // piece drawn over it.
            _facets.Add(new PoiPieces.Facet((v[0].Z + v[2].Z) * 0.5f - 900f, new[] { Project(p0), Project(p1), Project(p2), Project(p3) },
                fill, false, null, null));
        }
    }

    private void AddTrees(PoiBlueprint poi)
    {
        foreach (PoiCell t in poi.Trees)
        {
            // A stump and a leaf cube on top of it.
            Vector4 trunk = new(0.42f, 0.30f, 0.18f, 1.0f);
            Vector4 leaf = new(0.24f, 0.48f, 0.22f, 0.95f);
            AddBox(t.X + 0.35f, 0f, t.Z + 0.35f, 0.3f, 3f, 0.3f, trunk, null, false);
            AddBox(t.X - 1f, 2.4f, t.Z - 1f, 3f, 2.6f, 3f, leaf, null, false);
        }
    }

    private int AddBuilding(string structure, int cx, int cz, int rotation, Action? rightClick, bool detailed,
        float baseY = 0f, int coarse = 0)
        => PoiPieces.AddBuilding(this, _ghost, structure, cx, cz, rotation, rightClick, detailed, baseY, coarse);

    private void AddBox(float x, float y, float z, float w, float h, float d, Vector4 fill, Action? rightClick, bool outlineOnly)
        => PoiPieces.AddBox(this, x, y, z, w, h, d, fill, rightClick, outlineOnly);

    private void AddPropModel(string assetId, float cx, float baseY, float cz, int rotation, float alpha, Action? rightClick)
        => PoiPieces.AddPropModel(this, assetId, cx, baseY, cz, rotation, alpha, rightClick);

    private void AddProps(PoiBlueprint poi)
    {
        // The list is copied so a right-click that removes a prop does not change the collection
        // being walked.
        foreach (PoiProp p in poi.Props.ToList())
        {
            PoiProp captured = p;
            AddPropModel(p.AssetId, p.X + 0.5f, 0, p.Z + 0.5f, p.Rotation, 1f, () =>
            {
                // Pull the clicked prop out and make it the held prop, so right-click toggles
                // picking it back up - same held/remove semantics as the other piece kinds.
                Snapshot();
                poi.Props.Remove(captured);
                _heldAssetId = captured.AssetId;
                _heldRotation = captured.Rotation;
                _tool = PoiTool.Props;
            });
        }
    }

    private void AddChests(PoiBlueprint poi)
    {
        foreach (PoiChest c in poi.Chests.ToList())
        {
            PoiChest captured = c;
            // Where it stands: an indoor chest sits on its room's floor, not the piazza.
            AddPropModel(c.Asset, c.X + 0.5f, InteriorChestBase(poi, c), c.Z + 0.5f, c.Rotation, 1f, () =>
            {
                Snapshot();
                poi.Chests.Remove(captured);
            });
        }
    }

    // An indoor chest rests on the floor of the building it is in, at the height its piece of
    // furniture stands. A chest outside one has no floor to be on, and stays on the ground.
    internal static float InteriorChestBase(PoiBlueprint poi, PoiChest chest)
    {
        // An index out of range for the current building list, which can happen once buildings are
        // removed, falls back to the ground like an outdoor chest.
        if (chest.InteriorBuilding is not int b || b < 0 || b >= poi.Buildings.Count) return 0;
        PoiBuilding building = poi.Buildings[b];
        if (building.Lift is not int lift) return 0;
        BuildingBlueprint? design = BuildingDesign.ResolveDesign(building.Structure);
        if (design == null || chest.InteriorLocalX is not int lx || chest.InteriorLocalZ is not int lz) return lift;
        FurnitureData? at = building.Furniture.FirstOrDefault(f => f.X == lx && f.Z == lz);
        if (at == null) return lift; // its furniture was taken away: the ordinary check finds it gone
        // The floor the player starts at, then however high this piece of furniture stands.
        return lift + 1 + BuildingFurniture.StandY(design, at);
    }

    private void AddSpawners(PoiBlueprint poi)
    {
        for (int i = 0; i < poi.Spawners.Count; i++)
        {
            PoiSpawner s = poi.Spawners[i];
            PoiSpawner captured = s;
            Action remove = () => { Snapshot(); poi.Spawners.Remove(captured); };
            // The spawner stands at its Rise: the floor of the interior it is in, 0 outside.
            if (SpawnerFamilies.IsFoe(_mobs, s.Mob))
            {
                // A foe is tall and red, so a spawning person reads as one.
                AddBox(s.X + 0.2f, s.Rise, s.Z + 0.2f, 0.6f, 3.6f, 0.6f, FoeFill, remove, false);
            }
            else
            {
                AddBox(s.X + 0.1f, s.Rise, s.Z + 0.1f, 0.8f, 1.6f, 0.8f, new Vector4(0.9f, 0.3f, 0.25f, 0.6f), remove, false);
            }
        }
    }

    private void AddDoors(PoiBlueprint poi)
    {
        foreach (PoiDungeonDoor d in poi.Doors.ToList())
        {
            PoiDungeonDoor captured = d;
            Action remove = () => { Snapshot(); poi.Doors.Remove(captured); };
            AddBox(d.X - 1.5f, 0.02f, d.Z - 1.5f, 3f, 0.15f, 3f, new Vector4(0.16f, 0.12f, 0.1f, 1f), remove, false);
            AddBox(d.X - 2f, 0, d.Z - 3.2f, 1, 3f, 1, new Vector4(0.35f, 0.45f, 0.32f, 1f), remove, false);
            AddBox(d.X + 1f, 0, d.Z - 3.2f, 1, 3f, 1, new Vector4(0.35f, 0.45f, 0.32f, 1f), remove, false);
            AddBox(d.X - 1f, 2.6f, d.Z - 3.2f, 2, 0.6f, 1, new Vector4(0.35f, 0.45f, 0.32f, 1f), remove, false);
        }
    }

    private void AddResources(PoiBlueprint poi)
    {
        foreach (PoiResource r in poi.Resources.ToList())
        {
            PoiResource captured = r;
            // Drawn as its gameplay asset, so what the player sees standing in the world is what
            // the designer painted.
            AddPropModel(r.AssetFor(), r.X + 0.5f, 0f, r.Z + 0.5f, 0, 1f, () =>
            {
                Snapshot();
                poi.Resources.Remove(captured);
                // The held pit asset is taken from AssetFor rather than the stored field, so the
                // next placement draws as this one did.
                _heldResource = captured.Kind; _heldPitAsset = captured.AssetFor(); _heldRingOre = captured.RingOre;
                _tool = PoiTool.Resources;
            });
        }
    }

    private void AddGates(PoiBlueprint poi)
    {
        foreach (PoiCell g in poi.Gates.ToList())
        {
            PoiCell captured = g;
            Action remove = () => { Snapshot(); poi.Gates.Remove(captured); };
            // A post and a name board mark the gate; the link is the dotted trail drawn from it
            // along the ground.
            AddBox(g.X + 0.3f, 0, g.Z + 0.3f, 0.4f, 2.6f, 0.4f, new Vector4(0.55f, 0.42f, 0.25f, 1f), remove, false);
            AddBox(g.X - 0.4f, 1.8f, g.Z + 0.25f, 1.8f, 0.6f, 0.5f, new Vector4(0.72f, 0.58f, 0.35f, 1f), remove, false);
            // The road it leads to: a dotted line, since it is not built here.
            float len = MathF.Sqrt(g.X * g.X + g.Z * g.Z);
            // A gate at or within one cell of the origin has no direction of its own, so its trail
            // points along +X.
            float ux = len < 1f ? 1f : g.X / len;
            float uz = len < 1f ? 0f : g.Z / len;
            // Dots fall at 4, 10, 16, 22, 28, 34 and 40 cells out, seven in all, along the line
            // away from the origin.
            for (int d = 4; d <= 40; d += 6)
            {
                float lx = g.X + ux * d, lz = g.Z + uz * d;
                AddBox(lx, 0.02f, lz, 2f, 0.08f, 2f, new Vector4(0.55f, 0.48f, 0.36f, 0.5f), null, false);
            }
        }
    }
}
