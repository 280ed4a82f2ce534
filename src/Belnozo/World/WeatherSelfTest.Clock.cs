using System.Numerics;
using Belnozo.Core;
using Belnozo.Rendering;

namespace Belnozo.World;

/// <summary>
/// The weather's checks of the clock's own promises - summoning, ramping, borders and the strike
/// beat - of the dungeon's hold on a funnel, of the haze windows, and of what makes a room.
/// </summary>
public static partial class WeatherSelfTest
{
    /// <summary>A summoned storm is wound down by a summon of clear skies, and the sky ends clear.</summary>
    private static bool SummoningClearSkiesClears()
    {
        var clock = new WeatherClock(new AlwaysClear());
        var site = Site(Biome.Plains, 100, 1f, 5, null);
        clock.Update(0f, site);
        clock.Summon(WeatherKind.Storm, 90f, site);
        for (var t = 0f; t < 10f; t += 0.1f) clock.Update(0.1f, site);
        if (clock.Current != WeatherKind.Storm)
        { Console.WriteLine($"    ten seconds into a 90 s summoned storm the sky is {clock.Current}, so clearing it proves nothing"); return false; }
        if (clock.Summon(WeatherKind.Clear, 0f, site) != SummonResult.Accepted)
        { Console.WriteLine("    a summon of clear skies was refused"); return false; }
        // The storm winds down over one ramp; a second past it the sky must be clear.
        var ramp = WeatherTuning.Current.RampSeconds;
        for (var t = 0f; t < ramp + 1f; t += 0.1f) clock.Update(0.1f, site);
        if (clock.Current != WeatherKind.Clear)
        { Console.WriteLine($"    {ramp + 1f:0.#} s after clear skies were summoned the sky is still {clock.Current} at strength {clock.Strength:0.00}"); return false; }
        return true;
    }

    /// <summary>A summoned storm's strength climbs by no more than a ramp's share a step and falls
    /// the same way once cleared, through values between the ends, never in one switch.</summary>
    private static bool TheBlendsRampRatherThanSwitch()
    {
        var clock = new WeatherClock(new AlwaysClear());
        var site = Site(Biome.Plains, 100, 1f, 5, null);
        var ramp = MathF.Max(0.01f, WeatherTuning.Current.RampSeconds);
        const float dt = 0.05f;
        var most = dt / ramp + 1e-4f;
        clock.Update(0f, site);
        clock.Summon(WeatherKind.Storm, 600f, site);
        var previous = clock.Strength;
        var between = 0;
        for (var t = 0f; t < ramp + 1f; t += dt)
        {
            clock.Update(dt, site);
            if (clock.Strength - previous > most || clock.Strength < previous)
            { Console.WriteLine($"    ramping in, the strength went {previous:0.000} -> {clock.Strength:0.000} in one {dt} s step"); return false; }
            if (clock.Strength > 0f && clock.Strength < 1f) between++;
            previous = clock.Strength;
        }
        if (previous < 1f || between == 0)
        { Console.WriteLine($"    a ramp in ended at strength {previous:0.000} with {between} step(s) between calm and full"); return false; }
        clock.Summon(WeatherKind.Clear, 0f, site);
        between = 0;
        for (var t = 0f; t < ramp + 1f && clock.Current != WeatherKind.Clear; t += dt)
        {
            clock.Update(dt, site);
            if (previous - clock.Strength > most || clock.Strength > previous)
            { Console.WriteLine($"    ramping out, the strength went {previous:0.000} -> {clock.Strength:0.000} in one {dt} s step"); return false; }
            if (clock.Strength > 0f && clock.Strength < 1f) between++;
            previous = clock.Strength;
        }
        if (clock.Current != WeatherKind.Clear || between == 0)
        { Console.WriteLine($"    a ramp out left the sky {clock.Current} with {between} step(s) between full and calm"); return false; }
        return true;
    }

    /// <summary>A rolled storm that walks onto ground whose list refuses it winds down to clear.</summary>
    private static bool AConditionEndsAtTheBorder()
    {
        var clock = new WeatherClock(new Random(13));
        var storms = Site(Biome.Plains, 100, 1f, 5, k => k == WeatherKind.Storm ? 1 : 0);
        var kind = NextRoll(clock, storms);
        if (kind != WeatherKind.Storm)
        { Console.WriteLine($"    a list of storms alone rolled {kind}, so no border was crossed"); return false; }
        var refusing = Site(Biome.Plains, 100, 1f, 5, k => k == WeatherKind.Clear ? 1 : 0);
        var ramp = WeatherTuning.Current.RampSeconds;
        for (var t = 0f; t < ramp + 1f; t += 0.1f) clock.Update(0.1f, refusing);
        if (clock.Current != WeatherKind.Clear)
        { Console.WriteLine($"    {ramp + 1f:0.#} s over a border that refuses it the storm still stands at strength {clock.Strength:0.00}"); return false; }
        return true;
    }

    /// <summary>The strike clock's gaps spread as widely as they average, as a Poisson beat's do, at
    /// the storm's mean and the lightning storm's; and the lightning storm's mean gap is at most
    /// half the storm's.</summary>
    private static bool StrikesComeOnAPoissonBeat()
    {
        var means = WeatherTuning.Current.StrikeMeanSeconds;
        if (!(means.LightningStorm > 0f) || means.LightningStorm * 2f > means.Storm)
        { Console.WriteLine($"    a lightning storm strikes every {means.LightningStorm:0.##} s on average and a storm every {means.Storm:0.##} s; far more often was due"); return false; }
        foreach (var mean in new[] { means.Storm, means.LightningStorm })
        {
            var (n, variance, measured) = StormGaps(mean);
            // Exponential gaps have a variance of the mean squared; a regular beat has none.
            var spread = measured > 0f ? variance / (measured * measured) : 0f;
            if (n < 600f / mean * 0.7f || MathF.Abs(measured - mean) > mean * 0.2f || spread < 0.5f || spread > 1.6f)
            { Console.WriteLine($"    at a mean of {mean:0.##} s the clock gave {n} gaps over 600 s averaging {measured:0.##} s with {spread:0.00} of a Poisson beat's spread"); return false; }
        }
        return true;
    }

    /// <summary>A funnel does not take hold of a player underground, lets go of one who goes down
    /// held, and does take the same player under the same ceiling in the open.</summary>
    private static bool DungeonsTakeNoTornado()
    {
        var (below, _) = GripUnderStone(underground: true);
        var (open, ticks) = GripUnderStone(underground: false);
        var (wentDown, _) = GripUnderStone(underground: false, goDownWhenHeld: true);
        if (!open)
        { Console.WriteLine("    out in the open under the stone the funnel never took hold in eight seconds, so nothing here was measured"); return false; }
        if (below)
        { Console.WriteLine("    the funnel took hold of a player in a dungeon hall"); return false; }
        if (wentDown)
        { Console.WriteLine($"    a player taken at tick {ticks} and gone underground was still held"); return false; }
        return true;
    }

    /// <summary>Every haze window the game lays, for every biome at the surface and underground,
    /// every condition at full strength and every view distance, with its fog composed.</summary>
    private static IEnumerable<(string Where, FogFrame Frame, float View)> EveryHazeWindow()
    {
        var graphics = GraphicsTuning.Current;
        foreach (var fogRadius in FogRadii)
        {
            float view = fogRadius * 32;
            float viewMetres = view * 0.5f;
            foreach (var biome in Enum.GetValues<Biome>())
            {
                var air = BiomeAirs.Get(biome);
                foreach (var (depth, atmosphere) in new[] { ("at the surface", air.Surface), ("sixty metres down", air.At(60f)) })
                    foreach (var kind in Enum.GetValues<WeatherKind>())
                    {
                        var composed = WeatherAirs.Compose(atmosphere, WeatherLook.Of(kind, 1f), 1f, graphics, viewMetres);
                        var resolved = WeatherAirs.Resolve(composed, graphics, viewMetres);
                        yield return ($"{biome} {depth} in {kind} at {fogRadius} chunks",
                            Game.FogFor(resolved, graphics, view, 64f, false), view);
                    }
            }
        }
    }

    /// <summary>No haze window starts past its end, or anywhere but a finite distance.</summary>
    private static bool NoHazeWindowIsDegenerate()
    {
        var windows = 0;
        foreach (var (where, frame, _) in EveryHazeWindow())
        {
            windows++;
            if (!float.IsFinite(frame.PlaceStart) || !float.IsFinite(frame.PlaceEnd) || !(frame.PlaceEnd > frame.PlaceStart))
            { Console.WriteLine($"    {where}: the haze runs {frame.PlaceStart} to {frame.PlaceEnd}"); return false; }
        }
        return windows > 0;
    }

    /// <summary>At the distance the world stops being drawn, the haze weighs in whole.</summary>
    private static bool TheHazeIsWholeWhereTheWorldStopsBeingDrawn()
    {
        foreach (var (where, frame, view) in EveryHazeWindow())
        {
            var weight = FogLaw.Weight(frame, view, 64f);
            if (weight < 0.999f)
            { Console.WriteLine($"    {where}: at the cull edge the haze weighs only {weight:0.###}"); return false; }
        }
        return true;
    }

    /// <summary>A lid with open sides is not a room, however wide; the same lid over walls is.</summary>
    private static bool ARoofWithNoWallsUnderItIsNotARoom()
    {
        foreach (var half in new[] { 6, 12, 20 })
            if (SkyCover.Inside(Lid(63, 66, half, 5), 0, 66, 0))
            { Console.WriteLine($"    a lid {2 * half + 1} across on nothing read as a room"); return false; }
        if (!SkyCover.Inside(Hut(63, 66, 5, 69, doorOpen: false), 0, 66, 0))
        { Console.WriteLine("    the same kind of roof over four walls did not read as a room"); return false; }
        return true;
    }

    /// <summary>A walled yard with no roof is the outdoors; a lid over the same walls closes it.</summary>
    private static bool AWalledYardIsOutdoorsAndARoofIsNot()
    {
        foreach (var across in new[] { 3, 11, 25 })
        {
            if (SkyCover.Inside(OpenCourt(across), 0, 66, 0))
            { Console.WriteLine($"    a roofless yard {across} across read as a room"); return false; }
            if (!SkyCover.Inside(Court(across, lidded: true), 0, 66, 0))
            { Console.WriteLine($"    a yard {across} across with a lid over it did not read as a room"); return false; }
        }
        return true;
    }

    /// <summary>Six hours of frames on, one more frame still moves the fog's drift by exactly the
    /// step it asks for, so the field does not settle into steps over a long session.</summary>
    private static bool TheFogDriftIsExactSixHoursIn()
    {
        var cfg = WeatherTuning.Current;
        const float dt = 1f / 60f;
        var speed = 0.5f;
        var cap = WeatherSafety.PhaseCapCellsPerSecond(cfg);
        double drift = 0d;
        for (var frame = 0; frame < 6 * 3600 * 60; frame++)
            drift = WeatherSafety.AdvanceFogDrift(drift, speed, dt, cfg);
        var before = drift;
        drift = WeatherSafety.AdvanceFogDrift(drift, speed, dt, cfg);
        double due = Math.Clamp(speed * 0.5f, -cap, cap) * dt;
        var moved = drift - before;
        if (!(due > 0d) || Math.Abs(moved - due) > due * 1e-6)
        { Console.WriteLine($"    six hours in the drift stands at {before:0.###} cells and one frame moves it {moved:0.#########}; {due:0.#########} was due"); return false; }
        return true;
    }

    /// <summary>Walking over the line between two biomes, the air shown slides from one to the other
    /// no faster than the safe fraction a frame, and arrives.</summary>
    private static bool ABiomeCrossingOnOneBoardingBlendsTheAir()
    {
        var cfg = WeatherTuning.Current;
        var a = new AirScope
        {
            airs = new[]
            {
                (Biome.Rimefall, BiomeAirs.Get(Biome.Rimefall).Surface),
                (Biome.WickedPlains, BiomeAirs.Get(Biome.WickedPlains).Surface),
            },
        };
        const float reach = 300f;
        const float dt = 1f / 60f;
        var shown = AirAt(-1, ref a);
        var far = AirAt(1, ref a);
        if (!(WeatherSafety.AirDistance(shown, far, reach) > 0f))
        { Console.WriteLine("    the two biomes' airs are alike, so crossing between them proves nothing"); return false; }
        var most = MathF.Max(0f, cfg.SafeLookFractionPerSecond) * dt + 1e-5f;
        // A walk from 30 voxels short of the line at three voxels a second, for a minute.
        for (var frame = 0; frame < 3600; frame++)
        {
            var x = -30f + frame * 3f * dt;
            var next = WeatherSafety.EaseAir(shown, AirAt((int)MathF.Floor(x), ref a), dt, cfg, reach);
            var step = WeatherSafety.AirDistance(shown, next, reach);
            if (step > most)
            { Console.WriteLine($"    at {x:0.0} voxels the air stepped {step:0.####} in one frame; {most:0.####} is the most a frame may move it"); return false; }
            shown = next;
        }
        if (WeatherSafety.AirDistance(shown, far, reach) > 1e-4f)
        { Console.WriteLine("    a minute after the crossing the air had not arrived at the new biome's"); return false; }
        return true;
    }
}
