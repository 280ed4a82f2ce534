using System;
using System.Collections.Generic;
using System.Numerics;

namespace Belnozo.World.Features;

/// <summary>
/// A road through a hill, as a bore along a <see cref="TunnelBore"/>: the carriageway under its arch,
/// torches on the walls, and a facade at each mouth.
/// </summary>
public sealed class TunnelFeature : WorldFeature
{
    /// <summary>
    /// Half the road's reach either side, used only as the first guess for torch placement; the
    /// searched columns decide where torches go.
    /// </summary>
    internal const int HalfWidth = 4;
    internal const int WallClear = 6;      // the bore's reach either side of the centreline, lining included

    /// <summary>The crown's rise over the springing of the arch.</summary>
    internal const float CrownRise = 3.5f;
    /// <summary>
    /// Torch columns must sit beyond this and inside the lining's inner face (WallClear - Lining =
    /// 4.5), which leaves a band one block wide.
    /// </summary>
    internal const float CarriagewayHalfWidth = 3.5f; // 7m
    internal const int MinCover = 2;
    internal const float Lining = 1.5f;     // the lining's thickness inside WallClear

    internal const int TorchSpacing = 10;
    internal const int TorchHeight = 3;             // blocks above the floor
    internal const BlockType FloorBlock = BlockType.Cobble;
    internal const BlockType LiningBlock = BlockType.Stone;
    internal const BlockType BracketBlock = BlockType.DarkPlank;
    internal const BlockType FlameBlock = BlockType.Flame;

    // The facade at each mouth.
    internal const int HeadwallHalfWidth = 6;
    internal const int FacadeDepth = 3;
    internal const int RingThickness = 2;
    internal const int KeystoneRise = 1;
    internal const int BrickOverKeystone = 2;
    internal const int CopingBand = 1;
    internal const BlockType HeadwallBlock = BlockType.Brick;
    internal const BlockType RingBlock = BlockType.Stone;

    // The band of ground around a portal's facade that is kept free of trees.
    internal const int PortalTreeClearance = 2;

    // The arch: a round head through the crown and through the springing at the lining's inner face,
    // with vertical sides below the springing (ClearAt).
    private static readonly float ArchCentre = ArchCentreOf(WallClear - Lining, WallClear, WallClear + CrownRise);
    /// <summary>
    /// Radius = 9.5 - 4.857 ≈ 4.643, so the circle passes exactly through the crown.
    /// </summary>
    private static readonly float ArchRadius = WallClear + CrownRise /* radius above the springing */ - ArchCentre;

    /// <summary>
    /// The circle's centre height on the centreline that puts (0, crown) and (span, wall) on one
    /// circle. It needs crown != wall.
    /// </summary>
    private static float ArchCentreOf(float span, float wall, float crown) =>
        (crown * crown - wall * wall - span * span) / (2f * (crown - wall));

    /// <summary>
    /// Clear height above the floor at a signed offset across. It is the arch where the arch is
    /// higher and never below WallClear, which gives the vertical sides. At 0 it is floor(9.5) = 9;
    /// at 4.5 it is floor(4.857 + 1.14) = 6.
    /// </summary>
    internal static int ClearAt(float across)
    {
        var a = MathF.Abs(across);
        var under = ArchRadius * ArchRadius - a * a;
        return Math.Max(WallClear, under > 0f ? (int)MathF.Floor(ArchCentre + MathF.Sqrt(under)) : 0);
    }

    /// <summary>
    /// 9 with the current constants. HeadwallHeight is then 9 + 1 + 1 + 2 + 2 = 15.
    /// </summary>
    internal static readonly int ClearHeight = ClearAt(0f);
    internal static readonly int HeadwallHeight = ClearHeight + CopingBand + KeystoneRise + BrickOverKeystone + RingThickness;

    private readonly TunnelBore _bore;
    private readonly RectI _bounds;
    private readonly PortalFrame _entry;
    private readonly PortalFrame _exit;

    /// <summary>One portal's frame: <see cref="Point"/> is the mouth, <see cref="Into"/> the way into the
    /// bore from it, and <see cref="Across"/> the direction the facade runs.</summary>
    internal readonly record struct PortalFrame(Vector2 Point, Vector2 Into, Vector2 Across)
    {
        /// <summary>
        /// Into always points from the mouth into the bore, so the exit reverses ExitDirection.
        /// Across is Into turned 90° counter-clockwise.
        /// </summary>
        public static PortalFrame Of(TunnelBore bore, bool entry)
        {
            var straight = entry ? bore.EntryDirection : -bore.ExitDirection;
            return new PortalFrame(entry ? bore.EntryPortal.Point : bore.ExitPortal.Point, straight, new Vector2(-straight.Y, straight.X));
        }

        /// <summary>The square of columns around the mouth that the facade can reach.</summary>
        public RectI Reach
        {
            get
            {
                // Radius(0) = sqrt(3² + 6.5²) ≈ 7.16, so r = 9. The extra block covers flooring
                // the mouth point.
                var r = (int)MathF.Ceiling(Radius(0)) + 1;
                var cx = (int)MathF.Floor(Point.X);
                var cz = (int)MathF.Floor(Point.Y);
                return new RectI(cx - r, cz - r, cx + r, cz + r);
            }
        }

        /// <summary>Whether a column lies within <see cref="PortalTreeClearance"/> blocks of the facade's
        /// footprint.</summary>
        public bool KeepsTreesOff(int wx, int wz)
        {
            var to = new Vector2(wx + 0.5f, wz + 0.5f) - Point;
            var ahead = Vector2.Dot(to, Into);
            // Same box as FacadeColumnAt, grown by PortalTreeClearance on all four sides,
            // including outside the mouth.
            return ahead >= -PortalTreeClearance && ahead < FacadeDepth + PortalTreeClearance
                && MathF.Abs(Vector2.Dot(to, Across)) <= WallClear + 0.5f + PortalTreeClearance;
        }

        /// <summary>The distance from the mouth to the facade's far corner, grown by
        /// <paramref name="margin"/> blocks either way.</summary>
        public static float Radius(int margin)
        {
            // 0.5 reaches the far edge of the outermost column, whose centre is at WallClear.
            float after = FacadeDepth + margin;
            var end = WallClear + 0.5f + margin;
            return MathF.Sqrt(after * after + end * end);
        }
    }

    public TunnelFeature(TunnelBore bore, RectI clip)
    {
        _bore = bore;
        var b = bore.Bounds;
        // The intersection of the bore's bounds and the clip. It is empty (min > max) when they do
        // not overlap; IsEmpty reports that case.
        _bounds = new RectI(Math.Max(b.MinX, clip.MinX), Math.Max(b.MinZ, clip.MinZ),
            Math.Min(b.MaxX, clip.MaxX), Math.Min(b.MaxZ, clip.MaxZ));
        _entry = PortalFrame.Of(bore, entry: true);
        _exit = PortalFrame.Of(bore, entry: false);
    }

    public override string Name => "Tunnel";
    public override RectI Bounds => _bounds;
    internal bool IsEmpty => _bounds.MinX > _bounds.MaxX || _bounds.MinZ > _bounds.MaxZ;

    /// <summary>The bore this feature stamps.</summary>
    public TunnelBore Bore => _bore;

    /// <summary>The bore's centreline.</summary>
    public IReadOnlyList<Vector2> Centreline => _bore.Points;
    public float Length => _bore.Length;
    public bool Contains(Vector2 point) => _bore.Contains(point);
    public (Vector2 Point, float Floor) EntryPortal => _bore.EntryPortal;
    public (Vector2 Point, float Floor) ExitPortal => _bore.ExitPortal;

    public override bool ShapeColumn(int wx, int wz, ref ColumnShape shape)
    {
        // Only the ground around either portal is shaped: trees are kept off it.
        if (!_bounds.Contains(wx, wz)) return false;
        // Only trees are affected here. Terrain height is left to other features.
        var trees = _entry.KeepsTreesOff(wx, wz) || _exit.KeepsTreesOff(wx, wz);
        if (!trees) return false;
        shape.TreesBanned = true;
        return true;
    }

    /// <summary>Everything this feature does to the chunk: the bore through the hill, its torches, and
    /// a facade at each mouth.</summary>
    public override void Stamp(Chunk chunk)
    {
        // floorTop is 10, relative to the floor. Lining is filled from just over the clearance up
        // to rock + 10.
        var floorTop = ClearHeight + 1; // the lining's top, one block over the crown
        for (var z = 0; z < Chunk.Size; z++)
            for (var x = 0; x < Chunk.Size; x++)
            {
                var wx = chunk.OriginX + x;
                var wz = chunk.OriginZ + z;
                if (!_bounds.Contains(wx, wz)) continue;
                // The floor comes from the nearest segment alone, so on a sharp bend a column
                // follows whichever segment is closer.
                if (!_bore.Nearest(wx, wz, out var across, out _, out var floorY, out var beyond))
                    continue;                                   // no segment near enough
                if (beyond) continue;                           // past an end
                var ax = MathF.Abs(across);
                // Columns beyond WallClear are never touched, so the lining only meets the hill at
                // its outer face.
                if (ax > WallClear) continue;                   // past anything this bore owns: the hill's own rock

                // Rounded so that every block in one column shares a single integer floor.
                // FacadeColumnAt and Holds round the same way, which keeps them aligned.
                var rock = (int)MathF.Round(floorY);
                if (ax <= WallClear - Lining)
                {
                    var clear = ClearAt(across);
                    // Put overwrites rock. The Fill calls that follow keep existing solids, so
                    // they only plug air pockets.
                    Put(chunk, x, rock, z, FloorBlock);
                    for (var y = rock + 1; y <= rock + clear; y++)
                        Put(chunk, x, y, z, BlockType.Air);            // the arch's clearance
                    for (var y = rock + clear + 1; y <= rock + floorTop; y++)
                        Fill(chunk, x, y, z);                     // the lining over it
                    // Two blocks of rock under the floor.
                    Fill(chunk, x, rock - 1, z);
                    Fill(chunk, x, rock - 2, z);
                }
                else
                {
                    // The lining at the walls, from under the floor to its top.
                    for (var y = rock - 1; y <= rock + floorTop; y++) Fill(chunk, x, y, z);
                }
            }

        // Torches: a bracket with the flame on top of it.
        foreach (var (x, y, z, _) in _bore.Torches)
        {
            // Torches are checked against the bounds only by column. PutWorld drops any part
            // outside this chunk.
            if (!_bounds.Contains(x, z)) continue;
            PutWorld(chunk, x, y, z, BracketBlock);
            PutWorld(chunk, x, y + 1, z, FlameBlock);
        }

        // Portals run after the bore so that their masonry and aperture air overwrite what the
        // bore stamped at the mouths.
        StampPortal(chunk, _entry);
        StampPortal(chunk, _exit);
    }

    /// <summary>The facade at one mouth, over every column of the chunk that <see cref="FacadeColumnAt"/>
    /// places in it: ground under the columns outside the aperture, then the masonry.</summary>
    private void StampPortal(Chunk chunk, PortalFrame frame)
    {
        // The portal square is clipped to the feature's bounds and to this chunk, so each chunk
        // stamps only its own share.
        var span = frame.Reach;
        var minX = Math.Max(Math.Max(span.MinX, _bounds.MinX), chunk.OriginX);
        var maxX = Math.Min(Math.Min(span.MaxX, _bounds.MaxX), chunk.OriginX + Chunk.Size - 1);
        var minZ = Math.Max(Math.Max(span.MinZ, _bounds.MinZ), chunk.OriginZ);
        var maxZ = Math.Min(Math.Min(span.MaxZ, _bounds.MaxZ), chunk.OriginZ + Chunk.Size - 1);

        for (var wz = minZ; wz <= maxZ; wz++)
        for (var wx = minX; wx <= maxX; wx++)
        {
            if (!FacadeColumnAt(_bore, frame, wx, wz, out var c)) continue;
            var x = wx - chunk.OriginX;
            var z = wz - chunk.OriginZ;
            // Under the aperture the bore's floor already stands. Outside it, rock is filled so
            // that masonry over open ground sits on something.
            if (!c.InBore)
            {
                Fill(chunk, x, c.Floor - 1, z);
                Fill(chunk, x, c.Floor, z);                    // the ground the masonry stands on
            }
            // Put rather than Fill, so the facade replaces any hill blocks in front of it. A null
            // result leaves the aperture untouched.
            for (var h = 1; h <= HeadwallHeight; h++)
                if (Masonry(c, h) is { } block)
                    Put(chunk, x, c.Floor + h, z, block);
        }
    }

    /// <summary>The masonry a facade column holds at <paramref name="h"/> blocks above its floor, or
    /// none for the arch's aperture.</summary>
    internal static BlockType? Masonry(FacadeColumn column, int h)
    {
        if (h < 1 || h > HeadwallHeight) return null;
        // The top CopingBand rows are stone across the whole facade.
        if (h > HeadwallHeight - CopingBand) return LiningBlock;
        var ax = MathF.Abs(column.Across);
        if (column.InBore)
        {
            var clear = ClearAt(column.Across);
            if (h <= clear)
                return null;                                    // the aperture
            if (h <= clear + RingThickness)
                return LiningBlock;                             // the ring over the arch
            // 0.5 limits the keystone to the one or two columns nearest the centreline.
            if (ax <= 0.5f && h <= clear + RingThickness + KeystoneRise)
                return LiningBlock;                             // the keystone
            return HeadwallBlock;                               // the headwall brick over the ring
        }

        // A band of stone across the headwall beside the arch.
        if (ax <= WallClear - 0.5f && h >= 6 && h < 8)
            return LiningBlock;
        return HeadwallBlock;
    }

    /// <summary>The facade column at world column <paramref name="wx"/>,<paramref name="wz"/>, or false
    /// where the facade does not reach it.</summary>
    internal static bool FacadeColumnAt(TunnelBore bore, PortalFrame frame, int wx, int wz, out FacadeColumn column)
    {
        column = default;
        var to = new Vector2(wx + 0.5f, wz + 0.5f) - frame.Point;
        var ahead = Vector2.Dot(to, frame.Into);
        // Depth runs from the mouth inward, so the facade sits inside the bore's first three
        // blocks.
        if (ahead < 0f || ahead >= FacadeDepth) return false;           // outside the mouth, or deeper than the facade
        if (MathF.Abs(Vector2.Dot(to, frame.Across)) > WallClear + 0.5f) return false;

        // The floor is taken from the bore, so the facade follows the bore's gradient at the
        // mouth.
        if (!bore.Nearest(wx, wz, out var across, out _, out var floorY, out var beyond) || beyond) return false;
        column = new FacadeColumn(wx, wz, (int)MathF.Round(floorY), across);
        return true;
    }

    /// <summary>One column of a portal's facade: its world position, the height its masonry stands on,
    /// and how far across the bore it is — signed, so its sign says which side of the centreline it is on.</summary>
    internal readonly record struct FacadeColumn(int X, int Z, int Floor, float Across)
    {
        /// <summary>Whether this column lies inside the lining, under the arch.</summary>
        public bool InBore => MathF.Abs(Across) <= WallClear - Lining;
    }

    // Writes that fall outside the chunk's height are dropped; Fill leaves solid blocks standing.
    private static void Fill(Chunk chunk, int lx, int worldY, int lz)
    {
        // Only height is checked here. lx and lz must already be inside the chunk.
        var ly = worldY - chunk.OriginY;
        if (ly < 0 || ly >= Chunk.Size) return;
        var i = Chunk.Index(lx, ly, lz);
        // Fill never replaces anything solid, so rock from the terrain or earlier steps is kept.
        if (Blocks.IsSolid(chunk.Raw[i])) return;                 // a floor or a wall already standing in rock
        chunk.Raw[i] = BlockType.Stone;
    }

    private static void Put(Chunk chunk, int lx, int worldY, int lz, BlockType block)
    {
        var ly = worldY - chunk.OriginY;
        if (ly < 0 || ly >= Chunk.Size) return;
        chunk.Raw[Chunk.Index(lx, ly, lz)] = block;
    }

    private static void PutWorld(Chunk chunk, int wx, int wy, int wz, BlockType block)
    {
        var lx = wx - chunk.OriginX;
        var ly = wy - chunk.OriginY;
        var lz = wz - chunk.OriginZ;
        if (lx < 0 || lx >= Chunk.Size || ly < 0 || ly >= Chunk.Size || lz < 0 || lz >= Chunk.Size) return;
        chunk.Raw[Chunk.Index(lx, ly, lz)] = block;
    }
}
