/*
 * Draws the editor's in-world previews for a point-of-interest blueprint and edits its boss cards
 * by stepping through fixed choice lists. AddGhost draws a translucent preview at the cursor cell
 * for the held building or current tool, and AddBosses draws each boss as two boxes whose click
 * action removes him. The boss-editing methods call Snapshot before they change anything and wrap
 * their index in both directions. For islands, Ghost caches an IslandGhost that DrawGhostIsland
 * paints as ground runs, dots and two rings, with every shape trimmed to the viewport by
 * FillClipped and LineClipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Audio;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Farlands;
using Silk.NET.Input;

namespace Belnozo.Core;

public sealed partial class PoiForgeScreen : PoiPieces.IView
{
    /// <summary>
    /// Draws nothing when the cursor is off the plane, and a held building is previewed in place of
    /// any tool ghost.
    /// </summary>
    private void AddGhost(PoiBlueprint poi)
    {
        if (_cursor is not { } spot) return;
        var (sx, sz) = spot;
        if (_held is { } held)
        {
            AddBuilding(held.Item1, sx, sz, held.Item2, null, false);
            return;
        }
        switch (_tool)
        {
            case PoiTool.Props:
                // An unknown held asset id falls back to the first non-chest asset, and if there
                // is none no prop ghost is drawn; the .5 offsets centre the model on the cell.
                var prop = _assets.Find(_heldAssetId) ?? _assets.All.FirstOrDefault(a => !a.IsChest);
                if (prop is not null)
                    AddPropModel(prop.Id, sx + .5f, 0, sz + .5f, _heldRotation, .55f, null);
                break;
            case PoiTool.Chests:
                AddPropModel(_heldChestId, sx + .5f, 0, sz + .5f,
                    _heldRotation, .55f, null);
                break;
            case PoiTool.Spawners:
                AddBox(sx + .1f, 0, sz + .1f, .8f, 1.6f, .8f, new(.9f, .30f, .25f, .35f), null, false);
                break;
            case PoiTool.FoeSpawners:
                AddBox(sx + .2f, 0, sz + .2f, .6f, 3.6f, .6f, FoeFill with { W = .35f }, null, false);
                break;
            case PoiTool.Doors:
                // The door pad runs from sx-1.5 to sx+1.5, so it is centred on the cell's corner
                // point rather than its middle.
                AddBox(sx - 1.5f, .02f, sz - 1.5f, 3f, .15f, 3f, new(.16f, .12f, .10f, .5f), null, false);
                break;
            case PoiTool.Boss:
                // The 7.2 height is the 3.6 base height AddBosses uses, times the size 2 that
                // NewBoss gives a fresh card.
                AddBox(sx - .1f, 0, sz - .1f, 1.2f, 7.2f, 1.2f, BossFill with { W = .35f }, null, false);
                break;
            case PoiTool.Gates:
                AddBox(sx + .3f, 0, sz + .3f, .4f, 2.6f, .4f, new(.55f, .42f, .25f, .5f), null, false);
                break;
            case PoiTool.Resources:
                AddPropModel(_heldPitAsset, sx + .5f, 0, sz + .5f,
                    0, .55f, null);
                break;
            case PoiTool.Shapes:
                // The stamp as it will land: solid blocks where it places,
                // tinted blocks where it is air.
                var col = new Vector4(Blocks.Palette[(byte)_stampBlock], .5f);
                var holeCol = new Vector4(.9f, .35f, .30f, .35f);
                // Each stamp cell is turned by Turn before it is offset to the cursor, so the
                // preview follows the current rotation.
                foreach (var cell in DungeonShapes.Cells(_shape, _stampW, _stampH, _stampD))
                {
                    var (rx, rz) = Turn(cell.X, cell.Z);
                    AddBox(sx + rx, cell.Y, sz + rz, 1, 1, 1, cell.Air ? holeCol : col, null, false);
                }
                break;
            case PoiTool.Roads:
                // With an odd brush, say 5, half is 2 and the box covers cells sx-2 through sx+2.
                // With an even brush of 4 it covers sx-2 through sx+1, one cell more on the low
                // side.
                int half = _brush / 2;
                AddBox(sx - half, .02f, sz - half, _brush, .1f, _brush, new(.55f, .48f, .36f, .4f), null, false);
                break;
            case PoiTool.Trees:
                AddBox(sx - 1, 0, sz - 1, 3, 4, 3, new(.24f, .48f, .22f, .35f), null, false);
                break;
            case PoiTool.Plots:
                AddBox(sx, .02f, sz, 1, .1f, 1, new(.62f, .45f, .25f, .5f), null, false);
                break;
            case PoiTool.Cliffs:
                AddBox(sx - 1, 0, sz - 1, 3, 1.5f, 3, new(.42f, .36f, .30f, .4f), null, false);
                break;
            case PoiTool.Walls:
            {
                var wall = new Vector4(.46f, .47f, .50f, .35f);
                const float wallH = 3;
                // With no wall start chosen, the start is the cursor itself, so steps is 0 and a
                // single post is drawn without dividing by zero.
                var (fromX, fromZ) = _wallFrom ?? spot;
                int steps = Math.Max(Math.Abs(sx - fromX), Math.Abs(sz - fromZ));
                // Short posts every second step along the line, using integer interpolation. From
                // (0,0) to (6,3), steps is 6 and posts fall at (0,0), (2,1), (4,2) and (6,3). With
                // an odd step count the last post stops short of the cursor.
                for (int i = 0; i <= steps; i += 2)
                {
                    int wx = steps == 0 ? sx : fromX + (sx - fromX) * i / steps;
                    int wz = steps == 0 ? sz : fromZ + (sz - fromZ) * i / steps;
                    AddBox(wx - 1, 0, wz - 1, wallH, 2, wallH, wall, null, false);
                }
                // The tall post always marks the cursor end, even when the stride skipped it.
                AddBox(sx - 1, 0, sz - 1, wallH, 11f, wallH, wall, null, false);
                break;
            }
            case PoiTool.WallGates:
            {
                // When the blueprint accepts the spot, a tall column is drawn on the gate cell it
                // returns. Otherwise a thin red post at the cursor shows the spot is refused.
                var (mark, gateCell) = poi.WallGateToMark(spot);
                if (mark == PoiBlueprint.WallGateMark.Ok && gateCell != null)
                {
                    AddBox(gateCell.X - 1f, 0, gateCell.Z - 1f, 3f, 15f, 3f, new(.78f, .62f, .30f, .45f), null, false);
                    break;
                }
                AddBox(sx + .3f, 0, sz + .3f, .4f, 3f, .4f, new(.9f, .3f, .25f, .5f), null, false);
                break;
            }
        }
    }

    /// <summary>
    /// Hands PoiPieces the facets it collected through IView.Add; the interface members below
    /// forward to this screen's own view and projection helpers.
    /// </summary>
    private void EmitFacets() => PoiPieces.EmitFacets(_w, _facets);

    Vector3 PoiPieces.IView.ToView(Vector3 point) => ToView(point);

    Vector3 PoiPieces.IView.RotateDir(Vector3 direction) => RotateDir(direction);

    Vector2 PoiPieces.IView.Project(Vector3 view) => Project(view);

    void PoiPieces.IView.Add(PoiPieces.Facet facet) => _facets.Add(facet);

    /// <summary>
    /// A fresh card uses the first foe from the mob set, or "brute" when there is none, at double
    /// size with two abilities and two loot entries at 100 chance.
    /// </summary>
    private PoiBoss NewBoss(int x, int z)
    {
        var card = new DungeonBoss
        {
            Mob = SpawnerFamilies.Foes(_mobs).FirstOrDefault() ?? "brute",
            SizeMultiplier = 2f,
            Abilities = ["GroundSlam", "Leap"],
            Loot =
            [
                new LootEntry { ItemId = "rolled", Chance = 100f },
                new LootEntry { ItemId = "rolled", Chance = 100f },
            ],
        };
        return new PoiBoss { X = x, Z = z, Card = card };
    }

    /// <summary>
    /// Only the first boss is ever moved; a new boss is added only when the list is empty. Clearing
    /// Building puts him back on his own mark.
    /// </summary>
    private void PlaceTheBoss(PoiBlueprint poi, (int X, int Z) spot)
    {
        Snapshot();
        var boss = poi.Bosses.FirstOrDefault();
        if (boss != null)
        {
            boss.X = spot.X;
            boss.Z = spot.Z;
            boss.Building = null;
            _notice.Show("THE BOSS'S MARK MOVED - HE STANDS THERE NOW", 2.5f);
            return;
        }
        poi.Bosses.Add(NewBoss(spot.X, spot.Z));
        _notice.Show("A BOSS - HIS CARD IS IN THE CONTENTS COLUMN", 2.5f);
    }

    // Where the boss stands on the plane: out in front of his building's door
    // when he has one, else on his own mark facing his rotation.
    private (float X, float Z, Vector3 Facing) BossOnThePlane(PoiBlueprint poi, PoiBoss boss)
    {
        // The door is looked up at offset 0,0 with the Plains style, and he stands 2.5 units out
        // along the door's outward direction.
        if (boss.Building is int building
            && PoiFeature.BuildingDoor(poi, building, 0, 0, BuildStyle.ForBiome(Biome.Plains)) is (Vector3 door, Vector3 outward))
        {
            var at = door + outward * 2.5f;
            return (at.X, at.Z, outward);
        }
        // The low two bits of Rotation are quarter turns: Rotation 1 gives angle π/2 and a facing
        // of about (0,0,1). The +0.5 centres him on his cell.
        float angle = (boss.Rotation & 3) * MathF.PI * 0.5f;
        return (boss.X + 0.5f, boss.Z + 0.5f, new Vector3(MathF.Cos(angle), 0, MathF.Sin(angle)));
    }

    private List<string> BossRoster()
    {
        // The four built-in ids come first, then non-NPC mobs and hostile NPCs, leaving out world
        // bosses and empty ids. Ids that differ only by case are dropped.
        var roster = new List<string> { "wolf", "slime", "skeleton", "brute" };
        roster.AddRange(_mobs.All
            .Where(m => (!m.IsNpc || m.Hostile) && !m.IsWorldBoss && !string.IsNullOrEmpty(m.Id))
            .Select(m => m.Id));
        return roster.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    private void WalkTheBoss(DungeonBoss card, int step)
    {
        var roster = BossRoster();
        // An unknown mob gives -1, so a step of +1 lands on index 0. The double modulo keeps
        // negative steps in range: with 5 entries, index 0 and step -1 give 4.
        int at = roster.FindIndex(r => string.Equals(r, card.Mob, StringComparison.OrdinalIgnoreCase));
        Snapshot();
        card.Mob = roster[((at + step) % roster.Count + roster.Count) % roster.Count];
    }

    private static string BuildingLabel(PoiBlueprint poi, PoiBoss boss)
    {
        // An out-of-range index falls back to the mark label. Underscores become spaces, so
        // "old_mill" shows as "OLD MILL".
        if (boss.Building is int building && building >= 0 && building < poi.Buildings.Count)
            return poi.Buildings[building].Structure.Replace('_', ' ').ToUpperInvariant();
        return "HIS MARK";
    }

    private void WalkTheBuilding(PoiBlueprint poi, PoiBoss boss, int step)
    {
        // Null, meaning his own mark, comes first, and only buildings that have a door are
        // offered. A current building not in the list restarts the walk from null.
        var choices = new List<int?> { null };
        var style = BuildStyle.ForBiome(Biome.Plains);
        for (int i = 0; i < poi.Buildings.Count; i++)
            if (PoiFeature.BuildingDoor(poi, i, 0, 0, style).HasValue)
                choices.Add(i);
        int at = choices.IndexOf(boss.Building);
        if (at < 0) at = 0;
        Snapshot();
        boss.Building = choices[((at + step) % choices.Count + choices.Count) % choices.Count];
    }

    private void FlipTheShow(PoiBoss boss)
    {
        Snapshot();
        // Snapshot comes before the change, as in every setter here.
        boss.Appears = boss.WaitsForTheClear ? "always" : "cleared";
    }

    private void FlipTheReturn(PoiBoss boss)
    {
        Snapshot();
        boss.Respawn = boss.OnceOnly ? "onReEntry" : "never";
    }

    private void WalkTheSong(PoiBoss boss, int step)
    {
        // The song list is read from the music library once and cached. The empty first entry
        // means no song, and an unknown song restarts from it.
        _bossSongs ??= [.. new MusicLibrary(Paths.Music).AllTracks.Select(MusicLibrary.DisplayName)];
        var songs = new List<string> { "" };
        songs.AddRange(_bossSongs);
        int at = songs.FindIndex(s => string.Equals(s, boss.Music, StringComparison.OrdinalIgnoreCase));
        if (at < 0) at = 0;
        Snapshot();
        boss.Music = songs[((at + step) % songs.Count + songs.Count) % songs.Count];
    }

    private string OffHandLabel(DungeonBoss card)
    {
        string id = card.Override.OffHandItemId;
        if (string.IsNullOrEmpty(id)) return "EMPTY";
        // Shows the item's name, or the raw id when the item set doesn't know it.
        return (_items.Find(id)?.Name ?? id).ToUpperInvariant();
    }

    private void WalkTheOffHand(DungeonBoss card, int step)
    {
        var weapons = CardWeapons.Roster(_items);
        // With no weapons the card is left as it is and no snapshot is taken.
        if (weapons.Count == 0) return;
        string id = card.Override.OffHandItemId;
        // Slot 0 is the empty hand and each weapon sits one slot higher, so an unknown id (-1 + 1)
        // also reads as empty. With 3 weapons there are 4 slots, and stepping +1 from slot 3 wraps
        // to empty.
        int at = !string.IsNullOrEmpty(id)
            ? weapons.FindIndex(i => string.Equals(i.Id, id, StringComparison.OrdinalIgnoreCase)) + 1
            : 0;
        int slots = weapons.Count + 1;
        at = ((at + step) % slots + slots) % slots;
        Snapshot();
        card.Override.OffHandItemId = at == 0 ? null : weapons[at - 1].Id;
    }

    private void WalkWhatHeTeaches(DungeonBoss card, int step)
    {
        var abilities = new List<string> { "" };
        abilities.AddRange(SkillsScreen.Abilities());
        int at = abilities.FindIndex(a => string.Equals(a, card.Teaches, StringComparison.OrdinalIgnoreCase));
        if (at < 0) at = 0;
        Snapshot();
        // This single modulo is enough for steps no smaller than minus the list length: index 0
        // with step -1 gives Count-1.
        card.Teaches = abilities[(at + step + abilities.Count) % abilities.Count];
    }

    private bool BossNameKey(Key key)
    {
        // Returns true for every key while a boss is being named, so the key goes no further.
        // Deleting the last character stores null, not an empty name, and Escape or Enter ends
        // naming. No snapshot is taken while typing.
        if (_namingBoss is not { } boss) return false;
        string name = boss.Card.Override.Name ?? "";
        if (key == Key.Backspace && name.Length > 0)
            boss.Card.Override.Name = name.Length <= 1 ? null : name[..^1];
        if (key is Key.Escape or Key.Enter)
            _namingBoss = null;
        return true;
    }

    private bool BossNameCharacter(char c)
    {
        if (_namingBoss is not { } boss) return false;
        string name = boss.Card.Override.Name ?? "";
        // Control characters are ignored and the name stops growing at BossNameMax.
        if (!char.IsControl(c) && name.Length < BossNameMax)
            boss.Card.Override.Name = name + c;
        return true;
    }

    private void AddBosses(PoiBlueprint poi)
    {
        // Loops over a copy so a boss can be removed from the list without breaking the loop; each
        // closure captures its own boss.
        foreach (var boss in poi.Bosses.ToList())
        {
            Action remove = () =>
            {
                Snapshot();
                poi.Bosses.Remove(boss);
                _namingBoss = null;
            };
            var (x, z, facing) = BossOnThePlane(poi, boss);
            // The size is clamped to 1..4 before scaling, so size 2 gives 7.2, size 0.5 gives 3.6
            // and size 6 gives 14.4.
            float height = 3.6f * MathF.Max(1f, MathF.Min(boss.Card.SizeMultiplier, 4f));
            int lift;
            // In a building he stands at its Lift, with null, a negative lift or a bad index all
            // giving 0. On his own mark he stands at Rise.
            if (boss.Building is int building)
                lift = building < 0 || building >= poi.Buildings.Count
                    ? 0
                    : Math.Max(0, poi.Buildings[building].Lift ?? 0);
            else
                lift = boss.Rise;
            float y = lift;
            AddBox(x - 0.6f, y, z - 0.6f, 1.2f, height, 1.2f, BossFill, remove, false);
            // A small cube 0.9 ahead along his facing, at three-quarters of his height, shows
            // which way he faces.
            AddBox(x + facing.X * 0.9f - 0.25f, y + height * 0.75f, z + facing.Z * 0.9f - 0.25f,
                0.5f, 0.5f, 0.5f, BossFill, remove, false);
        }
    }

    internal void SetGhostSampleForChecks(int sample)
    {
        // The sample is clamped to 1..3, and dropping the cached ghost makes the next Ghost call
        // rebuild it.
        _islandGhostSample = Math.Clamp(sample, 1, 3);
        _islandGhost = null;
    }

    internal void SetViewForChecks(float yaw, float pitch, float zoom)
    {
        _yaw = yaw;
        // Pitch is clamped to MinPitch..1.45, while yaw and zoom are taken as given.
        _pitch = Math.Clamp(pitch, MinPitch, 1.45f);
        _zoom = zoom;
    }

    private string IslandProblemNow(PoiBlueprint poi)
    {
        // The problem text is recomputed at most every 350 ms; a time of 0 means it has never been
        // computed.
        long now = Environment.TickCount64;
        if (_islandProblemAt == 0L || now - _islandProblemAt > 350L)
        {
            _islandProblem = poi.IslandProblem();
            _islandProblemAt = now;
        }
        return _islandProblem;
    }

    internal IslandGhost GhostForChecks =>
        _open is { IsIsland: true } poi ? Ghost(poi) : null;

    // Rebuilt only when the sample changes or the island's signature moves,
    // and the signature is checked at most every 350 ms.
    private IslandGhost Ghost(PoiBlueprint poi)
    {
        long now = Environment.TickCount64;
        // A sample change forces the check right away, and the rebuild happens only if the sample
        // or the signature differs.
        if (_islandGhost == null || _islandGhost.Sample != _islandGhostSample || now - _islandGhostCheckedAt > 350L)
        {
            _islandGhostCheckedAt = now;
            if (_islandGhost == null || _islandGhost.Sample != _islandGhostSample
                || _islandGhost.Signature != IslandGhost.SignatureOf(poi))
                _islandGhost = IslandGhost.Build(poi, _islandGhostSample);
        }
        return _islandGhost;
    }

    private Vector2 PlaneToScreen(float x, float z) => Project(ToView(new Vector3(x, 0, z)));

    // Clips a convex polygon to the viewport one edge at a time, then fans it.
    private void FillClipped(Vector2[] poly, Vector4 colour)
    {
        var (vx, vy, vw, vh) = _viewport;
        // Each pass keeps the vertices inside one viewport edge and adds the crossing point
        // wherever an edge of the polygon crosses it. Cut runs only when the two ends lie on
        // opposite sides, so its divisor is never zero.
        var points = new List<Vector2>(poly);
        for (int edge = 0; edge < 4 && points.Count > 0; edge++)
        {
            bool Inside(Vector2 p) => edge switch
            {
                0 => p.X >= vx,
                1 => p.X <= vx + vw,
                2 => p.Y >= vy,
                _ => p.Y <= vy + vh,
            };

            Vector2 Cut(Vector2 from, Vector2 to)
            {
                float t = edge switch
                {
                    0 => (vx - from.X) / (to.X - from.X),
                    1 => (vx + vw - from.X) / (to.X - from.X),
                    2 => (vy - from.Y) / (to.Y - from.Y),
                    _ => (vy + vh - from.Y) / (to.Y - from.Y),
                };
                return from + (to - from) * t;
            }

            var kept = new List<Vector2>();
            for (int i = 0; i < points.Count; i++)
            {
                var from = points[i];
                var to = points[(i + 1) % points.Count];
                bool fromIn = Inside(from);
                bool toIn = Inside(to);
                if (fromIn) kept.Add(from);
                if (fromIn != toIn) kept.Add(Cut(from, to));
            }
            points = kept;
        }
        // Fewer than three points left draws nothing. Each fan triangle is passed as a quad whose
        // last point is repeated.
        for (int i = 1; i + 1 < points.Count; i++)
            _w.Ui.Polygon(points[0], points[i], points[i + 1], points[i + 1], colour);
    }

    // Trims a segment to the viewport before drawing it.
    private void LineClipped(Vector2 a, Vector2 b, float thickness, Vector4 colour)
    {
        var (vx, vy, vw, vh) = _viewport;
        // t0 and t1 bound the visible part of a→b. Each viewport edge can only narrow them, and
        // the segment is dropped once they cross.
        float t0 = 0f, t1 = 1f;

        bool Clip(float p, float q)
        {
            // A zero p means the segment runs parallel to this edge, so it is kept only if it lies
            // on the inside (q ≥ 0).
            if (p == 0f) return q >= 0f;
            float r = q / p;
            if (p < 0f)
            {
                if (r > t1) return false;
                if (r > t0) t0 = r;
            }
            else
            {
                if (r < t0) return false;
                if (r < t1) t1 = r;
            }
            return true;
        }

        float dx = b.X - a.X, dy = b.Y - a.Y;
        if (Clip(-dx, a.X - vx) && Clip(dx, vx + vw - a.X) && Clip(-dy, a.Y - vy) && Clip(dy, vy + vh - a.Y))
            _w.Ui.Line(new Vector2(a.X + dx * t0, a.Y + dy * t0), new Vector2(a.X + dx * t1, a.Y + dy * t1), thickness, colour);
    }

    private void DrawGhostIsland(PoiBlueprint poi)
    {
        var ghost = Ghost(poi);
        var land = new Vector4(.36f, .62f, .30f, .30f);
        var rock = new Vector4(.52f, .56f, .44f, .34f);
        var dot = new Vector4(.70f, .78f, .86f, .85f);
        var (vx, vy, vw, vh) = _viewport;

        // Each row is filled as runs of the same ground kind.
        for (int row = 0; row < 88; row++)
        {
            int runStart = -1;
            int runKind = 0;
            for (int col = 0; col <= 88; col++)
            {
                int kind = col < 88 ? ghost.Cells[row * 88 + col] & 3 : 0;
                if (runStart >= 0 && kind != runKind)
                {
                    float x0 = (runStart - 44) * 8;
                    float x1 = (col - 44) * 8;
                    float z0 = (row - 44) * 8;
                    float z1 = z0 + 8f;
                    FillClipped([PlaneToScreen(x0, z0), PlaneToScreen(x1, z0), PlaneToScreen(x1, z1), PlaneToScreen(x0, z1)],
                        runKind == 2 ? rock : land);
                    runStart = -1;
                }
                if (runStart < 0 && kind != 0)
                {
                    runStart = col;
                    runKind = kind;
                }
            }
        }

        for (int row = 0; row < 88; row++)
        for (int col = 0; col < 88; col++)
        {
            // Bit 4 marks dotted cells. Only the checkerboard half is drawn, at the cell centre,
            // and dots off the viewport are skipped.
            if ((ghost.Cells[row * 88 + col] & 4) == 0 || ((col + row) & 1) != 0) continue;
            var p = PlaneToScreen((col - 44) * 8 + 4f, (row - 44) * 8 + 4f);
            if (p.X >= vx && p.X <= vx + vw && p.Y >= vy && p.Y <= vy + vh)
                _w.Ui.Rect(p.X - 1.5f, p.Y - 1.5f, 3f, 3f, dot);
        }

        // Both rings hold 128 points and close by wrapping with & 127. The hull is drawn thin and
        // red, the pad thicker and white.
        for (int i = 0; i < 128; i++)
        {
            int next = (i + 1) & 127;
            var (hx0, hz0) = ghost.HullRing[i];
            var (hx1, hz1) = ghost.HullRing[next];
            LineClipped(PlaneToScreen(hx0, hz0), PlaneToScreen(hx1, hz1), 1f, new Vector4(.85f, .23f, .20f, .8f));
            var (px0, pz0) = ghost.PadRing[i];
            var (px1, pz1) = ghost.PadRing[next];
            LineClipped(PlaneToScreen(px0, pz0), PlaneToScreen(px1, pz1), 1.6f, new Vector4(1f, 1f, 1f, .9f));
        }
    }

    /// <summary>
    /// Single styles have fixed names, and a combined value joins its flag names with '+', so
    /// Grove|Rocky shows as "GROVE+ROCKY".
    /// </summary>
    private static string StyleName(IslandStyle s) => s switch
    {
        IslandStyle.None => "ANY",
        IslandStyle.Grove => "GROVE",
        IslandStyle.Rocky => "ROCKY",
        IslandStyle.Ruin => "RUIN",
        IslandStyle.Meadow => "MEADOW",
        _ => string.Join("+", Enum.GetValues<IslandStyle>()
            .Where(f => f != IslandStyle.None && (s & f) == f)
            .Select(f => f.ToString().ToUpperInvariant())),
    };

    /// <summary>
    /// Cycles through the single styles. Meadow, and any combined value, goes back to None.
    /// </summary>
    private static IslandStyle NextStyle(IslandStyle s) => s switch
    {
        IslandStyle.None => IslandStyle.Grove,
        IslandStyle.Grove => IslandStyle.Rocky,
        IslandStyle.Rocky => IslandStyle.Ruin,
        IslandStyle.Ruin => IslandStyle.Meadow,
        _ => IslandStyle.None,
    };

    /// <summary>
    /// Any value without a name of its own reads as ANY, here and in DepthName.
    /// </summary>
    private static string BandName(IslandBand b) => b switch
    {
        IslandBand.Low => "LOW",
        IslandBand.Mid => "MID",
        IslandBand.High => "HIGH",
        _ => "ANY",
    };

    private static string DepthName(IslandDepth d) => d switch
    {
        IslandDepth.Frontier => "FRONTIER",
        IslandDepth.Deep => "DEEP",
        _ => "ANY",
    };
}
