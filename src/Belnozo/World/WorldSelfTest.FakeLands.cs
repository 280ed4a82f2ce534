using System;
using System.Collections.Generic;
using System.Numerics;
using Belnozo.World.Features;

namespace Belnozo.World
{
    public static partial class WorldSelfTest
    {
        /// <summary>Land of one straight step, for playing the bend out on its own.</summary>
        private sealed class StepLand : ITerrainSampler
        {
            private int high;
            private Vector2 centre, toward;
            private float from;
            private int dip;

            public StepLand(int high, Vector2 centre, Vector2 toward, float from, int dip)
            {
                this.high = high;
                this.centre = centre;
                this.toward = toward;
                this.from = from;
                this.dip = dip;
            }

            /// <summary>
            /// The step line is pushed out to infinity and the dip is zero, so the land is flat at
            /// high everywhere.
            /// </summary>
            public static StepLand Level(int high) =>
                new(high, Vector2.Zero, Vector2.UnitX, float.PositiveInfinity, 0);

            public int SeaLevel => 92;
            public Biome NaturalBiome(int wx, int wz) => Biome.Plains;
            public bool IsRiver(int wx, int wz) => false;

            public int NaturalHeight(int wx, int wz)
            {
                var v = new Vector2(wx, wz) - centre;
                // Columns whose offset from the centre, projected on the toward direction, is at
                // most from stay at high; those past it drop by dip. With from set to positive
                // infinity, as Level does, every column stays at high.
                return Vector2.Dot(v, toward) <= from ? high : high - dip;
            }
        }

        private readonly record struct JoinCandidate(SettlementSite Home, SettlementSite A, SettlementSite B, float AngleDegrees);

        /// <summary>
        /// Flat land that can be terraced a block every sixteen columns and pitted on a seven-block grid.
        /// </summary>
        private sealed class TestLand : ITerrainSampler
        {
            private bool terraced, pitted;

            public TestLand(bool terraced, bool pitted)
            {
                this.terraced = terraced;
                this.pitted = pitted;
            }

            public int NaturalHeight(int wx, int wz)
            {
                // FloorDiv rounds toward negative infinity, so the terrace steps up one block
                // every sixteen columns on both sides of zero: wx 0 to 15 give 100, wx -1 to -16
                // give 99.
                int h = 100 + (terraced ? VoxelWorld.FloorDiv(wx, 16) : 0);
                // Adding 7 before the second modulo keeps the remainder from 0 to 6 for negative
                // coordinates. For wx = -4, -4 % 7 is -4, and (-4 + 7) % 7 gives 3, so the pit
                // lines stay seven apart across zero.
                if (pitted && ((wx % 7 + 7) % 7) == 3 && ((wz % 7 + 7) % 7) == 3) h -= 6;
                return h;
            }
            public Biome NaturalBiome(int wx, int wz) => Biome.Plains;
            public bool IsRiver(int wx, int wz) => false;
            /// <summary>
            /// Sea level zero keeps every column of this land well above water.
            /// </summary>
            public int SeaLevel => 0;
        }

        /// <summary>
        /// One way across water, with whether each water column on it is dug out or bridged.
        /// </summary>
        private sealed record WaterRun(Vector2 Near, Vector2 Far, List<(int X, int Z, Vector2 Toward, bool Dig)> Columns);

        /// <summary>
        /// One sweep of the world's roads, bridges and settlements, shared by the checks that read
        /// the crossings between the settlements.
        /// </summary>
        private sealed record CrossingSweep(int Seed, int CellRadius, TerrainGenerator Generator,
            List<RoadFeature> Roads, List<BridgeFeature> Bridges, List<SettlementSite> Sites,
            List<WaterRun> Runs, List<BridgeFeature> BridgesNear);

        private sealed class CrossingTestLand : ITerrainSampler
        {
            public int NaturalHeight(int wx, int wz)
            {
                // Outside the box wz 100 to 160, wx -200 to 200, the land stands at 100; inside it
                // sinks to 80, below sea level 92.
                if (wz < 100 || wz > 160 || wx < -200 || wx > 200) return 100;
                return 80;
            }

            public Biome NaturalBiome(int wx, int wz) => Biome.Plains;

            /// <summary>
            /// Two bands of river cross the strip -60 &lt; wz &lt; 60: one as wide as twice GateDip
            /// plus one, centred on wx = 0, and a wider one from wx 1000 to 1400.
            /// </summary>
            public bool IsRiver(int wx, int wz) =>
                wz > -60 && wz < 60 && (Math.Abs(wx) <= GateDip || (wx >= 1000 && wx <= 1400));

            public int SeaLevel => 92;
        }

        /// <summary>Flat land at a chosen height — enough for a site built on it to sit there.</summary>
        private sealed class FakeTerrain : ITerrainSampler
        {
            private int height;
            public FakeTerrain(int height) => this.height = height;
            public int NaturalHeight(int wx, int wz) => height;
            public Biome NaturalBiome(int wx, int wz) => Biome.Plains;
            public bool IsRiver(int wx, int wz) => false;
            public int SeaLevel => 0;
        }

        /// <summary>Flat land with one column out of step — the kind of hollow the silt fills in.</summary>
        private sealed class OneLowColumn : ITerrainSampler
        {
            private int height, lowX;
            public OneLowColumn(int height, int lowX) => (this.height, this.lowX) = (height, lowX);
            /// <summary>
            /// Only the single column at lowX sits one block below its neighbours.
            /// </summary>
            public int NaturalHeight(int wx, int wz) => wx == lowX ? height - 1 : height;
            public Biome NaturalBiome(int wx, int wz) => Biome.Plains;
            public bool IsRiver(int wx, int wz) => false;
            public int SeaLevel => 0;
        }

        /// <summary>
        /// A channel of river columns with its bed at one height and the land either side at another.
        /// </summary>
        private sealed class ChannelTerrain : ITerrainSampler
        {
            private int bedHeight, landHeight;
            public ChannelTerrain(int bedHeight, int landHeight) => (this.bedHeight, this.landHeight) = (bedHeight, landHeight);

            /// <summary>
            /// Beds sit at bedHeight across the nine columns from wx -4 to 4; everything else
            /// stands at landHeight.
            /// </summary>
            public int NaturalHeight(int wx, int wz) => IsRiver(wx, wz) ? bedHeight : landHeight;
            public Biome NaturalBiome(int wx, int wz) => Biome.Plains;
            public bool IsRiver(int wx, int wz) => Math.Abs(wx) <= 4;
            public int SeaLevel => 92;
        }

        private sealed class LipLand : ITerrainSampler
        {
            public static readonly Vector2 Lip = new(0, 20);
            private bool lip;

            public LipLand(bool lip) => this.lip = lip;

            /// <summary>
            /// The river bed is at 95 with its surface at 96, one block of water under banks at
            /// 100.
            /// </summary>
            public int NaturalHeight(int wx, int wz) => IsRiver(wx, wz) ? 95 : 100;
            public Biome NaturalBiome(int wx, int wz) => Biome.Plains;
            public bool IsRiver(int wx, int wz) => Math.Abs(wx) <= GateDip;
            /// <summary>
            /// -1 marks a column with no water surface.
            /// </summary>
            public int WaterSurface(int wx, int wz) => IsRiver(wx, wz) ? 96 : -1;
            public int SeaLevel => 92;

            /// <summary>
            /// Inside the radius of Lip only when the lip is switched on; comparing squared
            /// distances avoids a square root.
            /// </summary>
            public bool FallWithin(int wx, int wz, float radius) =>
                lip && Vector2.DistanceSquared(new Vector2(wx, wz), Lip) <= radius * radius;
        }

        /// <summary>
        /// Water at two levels in one shaft: a strip held at the crest, and the lower reach beside it.
        /// </summary>
        private sealed class FallLand : ITerrainSampler
        {
            public const int Plateau = 110;
            public const int Crest = 104;
            public const int Lower = 96;
            public const int Reach = 40;

            /// <summary>
            /// The hanging strip covers the eleven columns from wx -14 to -4, inside the reach of
            /// half-width 40.
            /// </summary>
            private static bool Hanging(int wx) => wx >= -14 && wx <= -4;

            /// <summary>
            /// River beds lie one block under their own surface: 103 under the crest strip, 95
            /// under the lower reach, so both water levels share one channel.
            /// </summary>
            public int NaturalHeight(int wx, int wz) => IsRiver(wx, wz) ? Surface(wx) - 1 : Plateau;
            public Biome NaturalBiome(int wx, int wz) => Biome.Plains;
            public bool IsRiver(int wx, int wz) => Math.Abs(wx) <= Reach;
            public int WaterSurface(int wx, int wz) => IsRiver(wx, wz) ? Surface(wx) : -1;
            public int SeaLevel => 92;

            /// <summary>
            /// Crest 104 on the hanging strip, Lower 96 elsewhere on the reach, eight blocks apart,
            /// and both under the plateau at 110.
            /// </summary>
            private static int Surface(int wx) => Hanging(wx) ? Crest : Lower;
        }

        private sealed partial class FurnishedPrefab : IPrefab
        {
            public string Name => "Furnished";
        }

        /// <summary>Water that bends — up one arm at the lower level, across the top at the crest, down the other arm.</summary>
        private sealed class BendLand : ITerrainSampler
        {
            public const int Plateau = 110;
            public const int Crest = 104;
            public const int Lower = 96;

            /// <summary>
            /// A fresh array each read, so a caller may change it freely. The road runs up the left
            /// arm, across at wz 55 over the top and down the right arm, crossing water all along.
            /// </summary>
            public static Vector2[] Road => new Vector2[]
            {
                new(-35, -20),
                new(-35, 55),
                new(35, 55),
                new(35, -20),
            };

            /// <summary>
            /// Each arm is eleven columns wide, centred on wx -35 and 35, running from wz 0 to 60.
            /// </summary>
            private static bool Arm(int wx, int wz) =>
                wz >= 0 && wz <= 60 && (Math.Abs(wx + 35) <= 5 || Math.Abs(wx - 35) <= 5);

            /// <summary>
            /// The top spans wx -40 to 40 at wz 50 to 60, overlapping both arms where they join.
            /// </summary>
            private static bool Top(int wx, int wz) => wz >= 50 && wz <= 60 && wx >= -40 && wx <= 40;

            public int NaturalHeight(int wx, int wz) => IsRiver(wx, wz) ? Surface(wx, wz) - 1 : Plateau;
            public Biome NaturalBiome(int wx, int wz) => Biome.Plains;
            public bool IsRiver(int wx, int wz) => Arm(wx, wz) || Top(wx, wz);
            public int WaterSurface(int wx, int wz) => IsRiver(wx, wz) ? Surface(wx, wz) : -1;
            public int SeaLevel => 92;

            /// <summary>
            /// Top is checked first, so where an arm meets the top the water stands at the crest;
            /// the arms below wz 50 stay at the lower level.
            /// </summary>
            private static int Surface(int wx, int wz) => Top(wx, wz) ? Crest : Lower;
        }
    }
}
