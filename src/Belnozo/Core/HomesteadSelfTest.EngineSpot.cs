/*
 * Picks one position in the fixture world and caches it in _engineSpot: every sample on a square
 * around it must be high, river-free and lake-free land, the area must hold no features, and a
 * spot whose samples are all forest is preferred. The search runs under EngineGate, so concurrent
 * callers compute it at most once.
 */
using System;
using System.Collections.Generic;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
    // the spot near the origin is searched on widening rings once and
    // remembered; the first dry, feature-free spot is the fallback, and
    // one whose surroundings are all forest wins outright
    private static (int X, int Y) EngineSpot()
    {
        lock (EngineGate)
        {
            if (_engineSpot.HasValue) return _engineSpot.Value;
            TerrainGenerator natural = EngineWorld();
            var nearby = new List<WorldFeature>();
            (int X, int Y)? fallback = null;
            for (var i = 0; i < 60; i++)
            {
                // Ring i has 8i evenly spaced samples at radius 96i; ring 0 is the origin alone.
                for (var k = 0; k < Math.Max(1, i * 8); k++)
                {
                    var angle = k * Math.PI * 2 / Math.Max(1, i * 8);
                    // Integer division truncates toward zero, so coordinates snap to multiples of
                    // 8, e.g. -13 becomes -8.
                    var x = (int)Math.Round(Math.Cos(angle) * i * 96.0) / 8 * 8;
                    var y = (int)Math.Round(Math.Sin(angle) * i * 96.0) / 8 * 8;
                    var land = true;
                    var forest = true;
                    // Twelve offsets per axis, -80 to 360 in steps of 40, give 144 samples;
                    // scanning stops at the first failing sample.
                    for (var ay = -80; ay <= 360 && land; ay += 40)
                    {
                        for (var ax = -80; ax <= 360 && land; ax += 40)
                        {
                            land = natural.NaturalHeight(x + ax, y + ay) > 96
                                && !natural.IsRiver(x + ax, y + ay) && !natural.IsLake(x + ax, y + ay);
                            forest &= natural.NaturalBiome(x + ax, y + ay) == Biome.Forest;
                        }
                    }
                    if (!land) continue;
                    natural.Features.Collect(new RectI(x - 120, y - 120, x + 320, y + 320), nearby);
                    if (nearby.Count > 0) continue;
                    if (!fallback.HasValue) fallback = (x, y);
                    if (forest)
                    {
                        _engineSpot = (x, y);
                        return (x, y);
                    }
                }
            }
            // The search covers only 60 rings.
            if (!fallback.HasValue) throw new InvalidOperationException(
                "no open dry country near the origin of the fixture world");
            _engineSpot = fallback.Value;
            return _engineSpot.Value;
        }
    }
}
