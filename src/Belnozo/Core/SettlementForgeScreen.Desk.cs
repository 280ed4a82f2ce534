/*
 * Builds a pseudo-3D preview out of flat quads: facing arrows and voxel ghosts of structures are
 * added to the shared _facets list, each with a depth key. EmitFacets then sorts that list, paints
 * it back to front, lights up the hovered quad and registers click areas, so the adds must come
 * before EmitFacets in a frame. Ghost voxels are built once per structure name and cached in
 * _ghostCache. Desk holds the mutable state of the mayor's review, and the records carry rows,
 * panels and facets.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

public sealed partial class SettlementForgeScreen : IForgeTab
{
    // A flat arrow just past the footprint's front edge, pointing the way the
    // building faces once rotated.
    void AddFacingMark(int cx, int cz, int sizeX, int sizeZ, int rotation)
    {
        (float dx, float dz) = (rotation & 3) switch
        {
            1 => (0f, 1f),
            2 => (-1f, 0f),
            3 => (0f, -1f),
            _ => (1f, 0f),
        };

        // The arrow's base sits half the footprint length along the facing axis, and its
        // half-width is 0.22 of the cross length; for rotation 1 with sizeX 8 and sizeZ 6, reach
        // is 3 and half is 1.76.
        float reach = (dx != 0f ? sizeX : sizeZ) * 0.5f;
        float half = (dx != 0f ? sizeZ : sizeX) * 0.22f;

        // The tip lies 3 units beyond the base line, and all three points share height 0.6.
        Vector3 tip = new(cx + dx * (reach + 3f), 0.6f, cz + dz * (reach + 3f));
        // The base corners are offset along the perpendicular (-dz, dx); for rotation 0 the left
        // corner is at z + half and the right at z - half.
        Vector3 left = new(cx + dx * reach - dz * half, 0.6f, cz + dz * reach + dx * half);
        Vector3 right = new(cx + dx * reach + dz * half, 0.6f, cz + dz * reach - dx * half);

        Vector3 viewTip = ToView(tip);
        Vector3 viewLeft = ToView(left);
        Vector3 viewRight = ToView(right);

        // Depth is the mean of the three view Z values, and the right vertex is repeated so the
        // triangle fills a four-point quad; with no click handlers, the arrow is never hovered.
        _facets.Add(new Facet((viewTip.Z + viewLeft.Z + viewRight.Z) / 3f,
            [Project(viewTip), Project(viewLeft), Project(viewRight), Project(viewRight)],
            new Vector4(0.95f, 0.78f, 0.35f, 0.85f), false, null, null));
    }

    // Adds the ghost of a structure, voxel by voxel, centred on (cx, cz) and
    // turned by `rotation` quarter turns. Returns how many facets it added.
    int AddVoxels(StructureDefinition definition, string structure, int cx, int cz, int rotation,
        Action rightClick, Action click = null)
    {
        // An empty voxel set, including the cached result for a missing prefab, yields no facets.
        Dictionary<(int, int, int), BlockType> voxels = GhostVoxels(structure);
        if (voxels.Count == 0)
        {
            return 0;
        }

        (int footX, int footZ) = WorldFootprint(definition, rotation);
        // The origin is the low corner of the rotated footprint, using integer halving: a
        // footprint of 7 centred on 10 starts at 7.
        int originX = cx - footX / 2;
        int originZ = cz - footZ / 2;
        int sizeX = definition.SizeX;
        int sizeZ = definition.SizeZ;
        int before = _facets.Count;

        // Maps structure-frame cells into the world by quarter turns; with rotation 1 and sizeZ 5,
        // voxel (0, y, 0) lands at (originX + 4, originZ).
        foreach (var ((x, y, z), block) in voxels)
        {
            (int worldX, int worldZ) = (rotation & 3) switch
            {
                1 => (originX + (sizeZ - 1 - z), originZ + x),
                2 => (originX + (sizeX - 1 - x), originZ + (sizeZ - 1 - z)),
                3 => (originX + z, originZ + (sizeX - 1 - x)),
                _ => (originX + x, originZ + z),
            };

            // Both the world cell and the structure coordinates are passed, because neighbour
            // tests happen in the structure's frame.
            AddVoxelCell(worldX, y, worldZ, voxels, x, y, z, block, rotation, rightClick, click);
        }

        // The count is the growth of the shared list, so facets added earlier by other callers are
        // not counted.
        return _facets.Count - before;
    }

    // One voxel of a ghost at its world cell: the faces toward the eye that no
    // neighbour covers, the neighbour looked up in the structure's own frame.
    void AddVoxelCell(int worldX, int worldY, int worldZ, Dictionary<(int, int, int), BlockType> voxels,
        int x, int y, int z, BlockType block, int rotation, Action rightClick, Action click)
    {
        Vector3 colour = Blocks.Palette[(int)block];
        Span<Vector3> v = stackalloc Vector3[8];
        // Bit 0 of i adds 1 to x, bit 1 to y and bit 2 to z; corner 5 is (x+1, y, z+1). CellFaces
        // indexes these corners.
        for (int i = 0; i < 8; i++)
        {
            v[i] = ToView(new Vector3(worldX + (i & 1), worldY + ((i >> 1) & 1), worldZ + ((i >> 2) & 1)));
        }

        foreach (var (normal, a, b, c, d) in CellFaces)
        {
            // Faces whose normal, after RotateDir, has a Z of at most 0.02 are dropped; the small
            // margin also removes edge-on faces.
            if (RotateDir(normal).Z <= 0.02f)
            {
                continue;
            }

            (int nx, int nz) = UnrotateNormal(normal, rotation);
            // A face is hidden only by a drawn voxel of the same structure. Y needs no unrotation
            // because the turns are about the vertical axis.
            if (voxels.ContainsKey((x + nx, y + (int)normal.Y, z + nz)))
            {
                continue;
            }

            float shade = FaceShade(normal);
            // The depth key is the sum of the four corner Z values scaled by MinPitch, not their
            // mean as in the arrow.
            _facets.Add(new Facet((v[a].Z + v[b].Z + v[c].Z + v[d].Z) * MinPitch,
                [Project(v[a]), Project(v[b]), Project(v[c]), Project(v[d])],
                new Vector4(colour * shade, 1f), false, click, rightClick));
        }
    }

    // Turns a world-space face normal back into the structure's own frame.
    static (int, int) UnrotateNormal(Vector3 normal, int rotation)
    {
        // Normals here are unit axis vectors, so the casts are exact.
        int x = (int)normal.X;
        int z = (int)normal.Z;
        // Inverts the quarter-turn mapping in AddVoxels: with rotation 1, world +X becomes (0,
        // -1), one step down in structure z.
        return (rotation & 3) switch
        {
            1 => (z, -x),
            2 => (-x, -z),
            3 => (-z, x),
            _ => (x, z),
        };
    }

    // The drawable blocks of a structure's prefab, built in the plains style,
    // cached per structure name.
    Dictionary<(int, int, int), BlockType> GhostVoxels(string structure)
    {
        // The cache is keyed by name alone, so an empty result for a missing prefab is also cached
        // and not looked up again.
        if (_ghostCache.TryGetValue(structure, out Dictionary<(int, int, int), BlockType> cached))
        {
            return cached;
        }

        Dictionary<(int, int, int), BlockType> voxels = new();
        // Ghosts are always built in the plains style, whatever the site's biome.
        IPrefab prefab = StructureLibrary.Prefab(structure, BuildStyle.ForBiome(Biome.Plains));
        if (prefab != null)
        {
            VillageBuildingImport.PrefabVolume volume = new(prefab);
            for (int y = 0; y < prefab.SizeY; y++)
            {
                for (int z = 0; z < prefab.SizeZ; z++)
                {
                    for (int x = 0; x < prefab.SizeX; x++)
                    {
                        BlockType block = volume.Get(x, y, z);
                        // Blocks rejected by Blocks.Draws are left out of the map, so they neither
                        // draw nor hide a neighbour's face.
                        if (Blocks.Draws(block))
                        {
                            voxels[(x, y, z)] = block;
                        }
                    }
                }
            }
        }

        _ghostCache[structure] = voxels;
        return voxels;
    }

    // Paints the collected facets back to front. Only the front-most clickable
    // facet under the mouse lights up.
    void EmitFacets()
    {
        // Sorting by ascending depth means later entries paint over earlier ones, so the last
        // index is front-most.
        _facets.Sort((a, b) => a.Depth.CompareTo(b.Depth));

        int hovered = -1;
        // Scans from the front and stops at the first clickable quad under the mouse;
        // non-clickable quads lying on top do not block the hover.
        for (int i = _facets.Count - 1; i >= 0; i--)
        {
            if (_facets[i].Click != null || _facets[i].RightClick != null)
            {
                if (InQuad(_facets[i].Quad, _w.Mouse))
                {
                    hovered = i;
                    break;
                }
            }
        }

        for (int i = 0; i < _facets.Count; i++)
        {
            Facet facet = _facets[i];
            Vector4 fill = facet.Fill;
            if (i == hovered)
            {
                // Brightens the hovered fill and raises its alpha to at least 0.72; a fill of
                // (0.5, 0.5, 0.5, 0.5) becomes (0.98, 1, 0.98, 0.72).
                fill = new Vector4(
                    MathF.Min(1f, fill.X * 1.4f + 0.28f),
                    MathF.Min(1f, fill.Y * 1.4f + 0.34f),
                    MathF.Min(1f, fill.Z * 1.4f + 0.28f),
                    MathF.Max(fill.W, 0.72f));
            }

            // A fully transparent fill skips the polygon, but the outline and click areas still
            // apply.
            if (fill.W > 0f)
            {
                _w.Ui.Polygon(facet.Quad[0], facet.Quad[1], facet.Quad[2], facet.Quad[3], fill);
            }

            if (facet.Outline)
            {
                // The edge alpha is half the fill alpha, with a floor of 0.18 on the fill, so it
                // is never below 0.09.
                Vector4 edge = new(0f, 0f, 0f, MathF.Max(fill.W, 0.18f) * 0.5f);
                for (int k = 0; k < 4; k++)
                {
                    // The & 3 wraps the last edge from corner 3 back to corner 0.
                    _w.Ui.Line(facet.Quad[k], facet.Quad[(k + 1) & 3], 1f, edge);
                }
            }

            if (facet.Click != null)
            {
                // Click areas are registered in paint order, from back to front.
                _w.HotQuad(facet.Quad, facet.Click, false);
            }

            if (facet.RightClick != null)
            {
                _w.HotQuadRight(facet.Quad, facet.RightClick, false);
            }
        }
    }

    // True when p lies on the same side of all four edges.
    static bool InQuad(Vector2[] quad, Vector2 p)
    {
        // A zero cross product, as on an edge or on the arrow's repeated vertex, marks neither
        // side, so points on an edge count as inside. The same-side test holds for convex quads.
        bool positive = false;
        bool negative = false;
        for (int i = 0; i < 4; i++)
        {
            Vector2 a = quad[i];
            Vector2 b = quad[(i + 1) & 3];
            float cross = (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X);
            if (cross > 0f)
            {
                positive = true;
            }
            else if (cross < 0f)
            {
                negative = true;
            }

            if (positive & negative)
            {
                return false;
            }
        }

        return true;
    }

    static readonly Vector4 PlotFill = new(0.42f, 0.28f, 0.16f, 0.95f);
    static readonly Vector4 PlotBoxFill = new(0.62f, 0.45f, 0.25f, 0.8f);

    static readonly int[] BrushSizes = [2, 3, 4, 6, 8];

    static readonly (string, string)[] TradeBuildings =
    [
        ("town_hall", "MAYOR"),
        ("blacksmith", "BLACKSMITH"),
        ("armorer", "ARMORER"),
        ("carpenter", "CARPENTER"),
        ("*stall", "MERCHANT"),
    ];

    // Each face of a unit cell: its normal and the four corner indices.
    static readonly (Vector3, int, int, int, int)[] CellFaces =
    [
        (new Vector3(1f, 0f, 0f), 1, 3, 7, 5),
        (new Vector3(-1f, 0f, 0f), 0, 4, 6, 2),
        (new Vector3(0f, 1f, 0f), 2, 3, 7, 6),
        (new Vector3(0f, -1f, 0f), 0, 1, 5, 4),
        (new Vector3(0f, 0f, 1f), 4, 5, 7, 6),
        (new Vector3(0f, 0f, -1f), 0, 1, 3, 2),
    ];

    static readonly Vector4 MastFill = new(0.55f, 0.5f, 0.44f, 1f);
    static readonly Vector4 BasketFill = new(0.48f, 0.34f, 0.2f, 1f);
    static readonly Vector4 EnvelopeFill = new(0.86f, 0.44f, 0.3f, 0.95f);
    static readonly Vector4 CliffFill = new(0.52f, 0.53f, 0.56f, 0.95f);
    static readonly Vector4 WallFill = new(0.46f, 0.47f, 0.5f, 0.97f);
    static readonly Vector4 TowerFill = new(0.58f, 0.58f, 0.6f, 0.97f);
    static readonly Vector4 RuinFill = new(0.38f, 0.42f, 0.36f, 0.95f);
    static readonly Vector4 GatewayFill = new(0.86f, 0.7f, 0.38f, 0.95f);
    static readonly Vector4 TrunkFill = new(0.42f, 0.3f, 0.2f, 1f);
    static readonly Vector4 CanopyFill = new(0.26f, 0.52f, 0.24f, 0.92f);
    static readonly Vector4 RoadFill = new(0.58f, 0.54f, 0.47f, 0.95f);
    static readonly Vector4 ExitFill = new(0.95f, 0.78f, 0.35f, 0.95f);
    static readonly Vector4 WellFill = new(0.55f, 0.58f, 0.62f, 0.8f);
    static readonly Vector4 PlacedFill = new(0.48f, 0.62f, 0.78f, 0.55f);

    // The mayor's desk: the layout under review and the verdict that came back.
    sealed class Desk
    {
        /// <summary>
        /// Host is fixed at construction, while View can be replaced.
        /// </summary>
        public readonly IMayorHost Host;
        public MayorSiteView View;
        public SettlementLayout Baseline;
        public SettlementLayoutCell Seeded;
        public MayorResult Judged;
        public MayorResult Prior;
        public bool Dirty;
        public bool RoadsRedrawn;
        public float FitZoom;
        public int Selected;
        public MayorAsk Asking;
        public int AskIndex;
        public string AskName;
        public bool Discrete;
        public bool LeaveArmed;
        public bool TierPanel;
        public string Said;
        public MayorTone SaidTone;
        public string TierSaid;
        public MayorTone TierTone;
        public bool Busy;
        public bool DiscretePending;

        public Desk(IMayorHost host, MayorSiteView view)
        {
            Host = host;
            View = view;
            Baseline = new SettlementLayout();
            FitZoom = 1f;
            // Selected and AskIndex start at -1, outside any zero-based index, and the strings
            // start empty rather than null.
            Selected = -1;
            AskIndex = -1;
            AskName = "";
            Said = "";
            TierSaid = "";
        }

        /// <summary>
        /// Locked follows whatever View currently holds, so assigning a new View can lock or unlock
        /// the desk.
        /// </summary>
        public bool Locked => View.Refusal != null;
    }

    readonly record struct DeskLine(string Header, string Right, OfferedBuilding Row, string Why);

    /// <summary>
    /// Holds four corner points, a normal and the block type of one panel.
    /// </summary>
    readonly record struct PropPanel(Vector3 A, Vector3 B, Vector3 C, Vector3 D, Vector3 Normal, BlockType Block);

    sealed partial record Facet(float Depth, Vector2[] Quad, Vector4 Fill, bool Outline, Action Click, Action RightClick);
}
