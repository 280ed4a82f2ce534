/*
 * Supplies the synthetic terrains, a box-carving feature and result records that the world
 * self-tests use to build small, predictable landscapes. Each sampler answers height, biome and
 * river queries from a few fixed rules or a list of shapes, so expected outcomes can be worked out
 * by hand. PondLand and MountainLand collect circles through their Flood and Raise calls, and
 * those calls must come before any height query that should see them.
 */
using System.Numerics;
using Belnozo.World.Features;

namespace Belnozo.World;

public static partial class WorldSelfTest
{
    /// <summary>
    /// A flat plain crossed by a stepped ridge that is Through wide around the band, with a notch
    /// at GapAt along it. In hidden mode the notch is filled to 130, apart from cells where both
    /// coordinates are multiples of 16.
    /// </summary>
    private sealed class BluffLand(Range band, bool hidden) : ITerrainSampler
    {
        public const int Plains = 100;
        public const int Wall = 6;
        public const int Walls = 3;
        public const int Ledge = 8;
        public const int Through = 64;
        public const float GapAt = 96f;
        public const float GapFloor = 24f;
        public const float GapSide = 16f;

        public int SeaLevel => 92;

        public bool IsRiver(int wx, int wz) => false;

        public Biome NaturalBiome(int wx, int wz) => Biome.Plains;

        /// <summary>
        /// Uses the same distance and offset tests as the gap branch of NaturalHeight, so it is
        /// true exactly where that branch applies.
        /// </summary>
        public bool InGap(Vector2 point) =>
            band.Distance(point) <= Through / 2f && MathF.Abs(Along(point) - GapAt) <= GapFloor + GapSide;

        /// <summary>
        /// Signed distance along the band's direction, measured from the band's midpoint.
        /// </summary>
        private float Along(Vector2 point) =>
            Vector2.Dot(point - (band.From + band.To) * 0.5f, Vector2.Normalize(band.To - band.From));

        public int NaturalHeight(int wx, int wz)
        {
            Vector2 centre = new(wx + 0.5f, wz + 0.5f);
            // Depth inside the band's half-width; a negative value means outside the ridge.
            float inside = Through / 2f - band.Distance(centre);
            if (inside < 0f)
                return Plains;
            // Rises one Wall per Ledge of depth, capped at three steps: depth 5 gives 106, depth
            // 10 gives 112, and depth 20 or more gives 118.
            int ridge = Plains + Wall * Math.Min(Walls, 1 + (int)(inside / Ledge));
            float off = MathF.Abs(Along(centre) - GapAt);
            if (off > GapFloor + GapSide)
                return ridge;
            if (hidden)
                return wx % 16 != 0 || wz % 16 != 0 ? 130 : Plains;
            if (off <= GapFloor)
                return Plains;
            // Ramps up from the gap floor across the side width and never rises above the ridge
            // step. For example, off 32 gives 100 + round(18 * 8 / 16) = 109.
            return Math.Min(ridge, Plains + (int)MathF.Round(Wall * Walls * (off - GapFloor) / GapSide));
        }
    }

    private sealed class GorgeLand(bool across) : ITerrainSampler
    {
        public int SeaLevel => 92;

        /// <summary>
        /// Without across, the river is a rectangle ending at GateDip; with across, it is a
        /// north-south strip that cuts all the way through the high block.
        /// </summary>
        public bool IsRiver(int wx, int wz)
        {
            if (!across)
                return wx >= -40 && wx <= 70 && wz >= 4 && wz <= GateDip;
            return wx >= 92 && wx <= 108;
        }

        public int NaturalHeight(int wx, int wz)
        {
            if (IsRiver(wx, wz))
                return 96;
            // Every non-river cell with x from 0 to 200 stands at 230, so it reads as Mountains,
            // and the river cut stays at 96.
            if (wx < 0 || wx > 200)
                return 100;
            return 230;
        }

        public Biome NaturalBiome(int wx, int wz) =>
            NaturalHeight(wx, wz) <= 160 ? Biome.Plains : Biome.Mountains;
    }

    private sealed class FlatRock(int height) : ITerrainSampler
    {
        public int SeaLevel => 0;

        public bool IsRiver(int wx, int wz) => false;

        public int NaturalHeight(int wx, int wz) => height;

        public Biome NaturalBiome(int wx, int wz) => Biome.Mountains;
    }

    /// <summary>
    /// Carves the inclusive box to air. Each chunk touched by Bounds is handled separately, and
    /// cells that fall outside the 32-cube chunk are skipped.
    /// </summary>
    private sealed class AirBox(int x0, int x1, int y0, int y1, int z0, int z1) : WorldFeature
    {
        public int X0 => x0;
        public int X1 => x1;
        public int Y0 => y0;
        public int Y1 => y1;
        public int Z0 => z0;
        public int Z1 => z1;

        public override RectI Bounds => new(x0, z0, x1, z1);

        public override string Name => "Cave";

        public override void Stamp(Chunk chunk)
        {
            for (int y = y0; y <= y1; y++)
            {
                for (int z = z0; z <= z1; z++)
                {
                    for (int x = x0; x <= x1; x++)
                    {
                        int lx = x - chunk.OriginX;
                        int ly = y - chunk.OriginY;
                        int lz = z - chunk.OriginZ;
                        if (lx >= 0 && lx < 32 && ly >= 0 && ly < 32 && lz >= 0 && lz < 32)
                            chunk.Raw[Chunk.Index(lx, ly, lz)] = BlockType.Air;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Collects one seed's bridge and road counts; ToString adds the stranded detail and the note
    /// only when they are non-empty.
    /// </summary>
    private sealed record WaterAloneRead(int Seed, Vector2 From, Vector2 To,
        int Bridges, int SeaEnds, int Stranded, string FirstStranded, int RoadsRead, int RoadsOff, string Said)
    {
        public override string ToString() =>
            $"seed {Seed}: the way ({From.X:0},{From.Y:0})->({To.X:0},{To.Y:0}), {Vector2.Distance(From, To):0} long: {Bridges} bridge(s) along it, {SeaEnds} end(s) over the sea, {Stranded} stranded short of the land; {RoadsRead} road(s) read against their deck, {RoadsOff} off it"
            + (FirstStranded.Length > 0 ? "; " + FirstStranded : "")
            + (Said.Length > 0 ? "; " + Said : "");
    }

    private sealed class PondLand : ITerrainSampler
    {
        public int SeaLevel => 92;

        public Biome NaturalBiome(int wx, int wz) => Biome.Plains;

        public bool IsRiver(int wx, int wz) => false;

        public int NaturalHeight(int wx, int wz)
        {
            foreach ((Vector2 centre, float radius) in _ponds)
            {
                float dx = wx - centre.X;
                float dz = wz - centre.Y;
                if (dx * dx + dz * dz <= radius * radius)
                    return SeaLevel - 8;
            }
            return 100;
        }

        public void Flood(Vector2 at, float radius) => _ponds.Add((at, radius));

        public void FloodChannel(Vector2 from, Vector2 to, float radius)
        {
            // Circles are spaced at most half a radius apart, so neighbouring circles overlap. For
            // example, a length of 40 with radius 8 gives 10 steps and 11 circles, 4 apart.
            int steps = Math.Max(1, (int)(Vector2.Distance(from, to) / (radius * 0.5f)));
            for (int i = 0; i <= steps; i++)
                Flood(Vector2.Lerp(from, to, (float)i / steps), radius);
        }

        public bool Wet(Vector2 p) =>
            NaturalHeight((int)MathF.Floor(p.X), (int)MathF.Floor(p.Y)) <= SeaLevel;

        private readonly List<(Vector2, float)> _ponds = [];
    }

    private sealed class MountainLand : ITerrainSampler
    {
        public int SeaLevel => 92;

        public Biome NaturalBiome(int wx, int wz) => Biome.Plains;

        public bool IsRiver(int wx, int wz) => false;

        public int NaturalHeight(int wx, int wz)
        {
            foreach ((Vector2 centre, float radius) in _ridges)
            {
                float dx = wx - centre.X;
                float dz = wz - centre.Y;
                if (dx * dx + dz * dz <= radius * radius)
                    return 200;
            }
            return 100;
        }

        public void Raise(Vector2 at, float radius) => _ridges.Add((at, radius));

        public void RaiseArc(Vector2 centre, float arcRadius, Vector2 middle, float halfDegrees, float radius)
        {
            // Places a circle every 5 degrees; the slack keeps the final +halfDegrees circle from
            // being lost to float accumulation.
            for (float degrees = -halfDegrees; degrees <= halfDegrees + FloatCoordSlack; degrees += 5f)
                Raise(centre + Rotated(middle, degrees) * arcRadius, radius);
        }

        public bool High(Vector2 p) =>
            NaturalHeight((int)MathF.Floor(p.X), (int)MathF.Floor(p.Y)) > 160;

        /// <summary>
        /// Tests a 3-by-3 grid spaced a road half-width plus 5 apart, both across and along the
        /// road, and returns false on the first high sample.
        /// </summary>
        public bool ClearAt(Vector2 point, Vector2 along)
        {
            Vector2 side = new(-along.Y, along.X);
            float reach = RoadFeature.HalfWidth + 5f;
            for (int i = -1; i <= 1; i++)
            {
                for (int j = -1; j <= 1; j++)
                {
                    if (High(point + side * (i * reach) + along * (j * reach)))
                        return false;
                }
            }
            return true;
        }

        private readonly List<(Vector2, float)> _ridges = [];
    }

    private sealed class SeaStraitLand(Vector2 middle, Vector2 along, bool neck) : ITerrainSampler
    {
        /// <summary>
        /// Water occupies the inner WideHalf - Shelf = 104 across in the wide part, and 81 across
        /// in the neck.
        /// </summary>
        internal const float WideHalf = 133f;
        internal const float NeckHalf = 110f;
        internal const float NeckAt = 640f;
        internal const float NeckHalfLength = 160f;
        private const float DeepHalfLength = 224f;
        private const float WaterHalf = 104f;
        internal const float Shelf = 29f;

        public int SeaLevel => 92;

        public Biome NaturalBiome(int wx, int wz) => Biome.Plains;

        public bool IsRiver(int wx, int wz) => false;

        public int NaturalHeight(int wx, int wz)
        {
            Vector2 offset = new Vector2(wx, wz) - middle;
            // The cross product with along gives the distance from the strait's centre line,
            // scaled by the length of along.
            float across = MathF.Abs(offset.X * along.Y - offset.Y * along.X);
            float fromNeck = MathF.Abs(AlongCoast(new Vector2(wx, wz)) - NeckAt);
            // The narrowing covers 160 either side of NeckAt, while the deeper water below reaches
            // out to 224. As a result, some deep water lies in the wide part on both sides of the
            // neck.
            float half = neck && fromNeck <= NeckHalfLength ? NeckHalf : WideHalf;
            if (across > half)
                return 100;
            // The shelf stands one block above sea level, so it counts as land but rises only
            // barely over the water.
            if (across > half - Shelf)
                return SeaLevel + 1;
            // Deep water is 89 and ordinary water is 91, both below the sea level of 92.
            return neck && fromNeck <= DeepHalfLength ? SeaLevel - 3 : SeaLevel - 1;
        }

        public float AlongCoast(Vector2 p) => Vector2.Dot(p - middle, along);
    }

    private readonly record struct StraitPair(SettlementSite First, SettlementSite Second, Vector2 Middle, Vector2 Along);

    private readonly record struct Wrap(SettlementSite Home, SettlementSite Partner, Vector2 Centre, float Bubble,
        Vector2 Gate, Vector2 Portal, List<Vector2> ShortWay, List<Vector2> LongWay, Vector2 ShortMid, Vector2 LongMid);
}
