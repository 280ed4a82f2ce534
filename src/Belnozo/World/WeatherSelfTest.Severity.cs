/*
 * Holds a slice of WeatherSelfTest: a sound sink that records calls, a sampler that gathers one
 * frame of weather-driven colour, fog and precipitation values into a float array, and four checks
 * on ring severity and on the blizzard and tornado gates. Each check returns false after printing
 * one indented line that says what went wrong. The severity checks swap in a fresh WeatherConfig
 * and put the old one back in a finally block. The tornado check builds a biome database in a
 * temporary folder, adopts it, and afterwards resets the biome rules and deletes the folder.
 */
using System.Numerics;
using Belnozo.Core;
using Belnozo.Rendering;
using Belnozo.Items;
using Belnozo.Audio;

namespace Belnozo.World;

/// <summary>
/// Runs the weather subsystem through checks that can be answered without a running game.
/// </summary>
public static partial class WeatherSelfTest
{
    /// <summary>
    /// Stands in for the sound output and remembers every call, so a check can count what the
    /// weather asked to play.
    /// </summary>
    private sealed class Recorder : ISoundSink
    {
        /// <summary>
        /// Calls are kept in arrival order; Play stores a null Position, so a check can tell a
        /// positioned sound from an unpositioned one.
        /// </summary>
        public readonly List<Call> Calls = new();

        public readonly record struct Call(string Name, Vector3? Position, float Volume, float Pitch);

        public void Play(string name, float volume = 1f, float pitch = 1f)
            => Calls.Add(new Call(name, null, volume, pitch));

        public void PlayAt(string name, Vector3 position, float volume = 1f, float pitch = 1f)
            => Calls.Add(new Call(name, position, volume, pitch));

        /// <summary>
        /// Names are compared with plain string equality, so the match is exact and case-sensitive.
        /// </summary>
        public int Count(string name) => Calls.Count(c => c.Name == name);

        /// <summary>
        /// Gives "nothing" when no call has arrived, so a failure message still reads sensibly.
        /// </summary>
        public string Describe() => Calls.Count == 0 ? "nothing" : string.Join(", ", Calls.Select(c => c.Name));
    }

    /// <summary>
    /// Keeps the fog drift and fog floor between calls, so Sample must be called once per simulated
    /// frame with that frame's dt.
    /// </summary>
    private sealed class EyeState
    {
        private double _driftCells;
        private float _floorVoxels;
        private bool _placed;

        public float[] Sample(
            WeatherKeeper keeper,
            DayCycle day,
            GraphicsConfig g,
            float farVoxels,
            float dt,
            WeatherConfig cfg)
        {
            // The atmosphere is composed against half the far distance, while FogFor below is
            // given the full distance.
            BiomeAtmosphere at = keeper.Compose(BiomeAtmosphere.Keep, g, farVoxels * 0.5f);
            DayCycle.Colours c = day.Sample(at.DaylightCeiling);
            float gain = keeper.LightGain, fogGain = keeper.FogGain;
            Vector3 clear = at.Sky.Apply(c.Sky) * gain;
            Vector3 blot = at.Light.Apply(c.Light) * gain;
            // onFog mixes light with 0.8 of the ambient sky; sunless mixes 0.9 of the ambient with
            // 0.35 of the sky. Both are scaled by fogGain rather than gain.
            Vector3 blotted = at.Haze.Apply(clear), onFog = at.FogLight.Apply(at.Light.Apply(c.Light) + at.Ambient.Apply(c.AmbientSky) * 0.8f) * fogGain, sunless = at.FogLight.Apply(at.Ambient.Apply(c.AmbientSky) * 0.9f + at.Sky.Apply(c.Sky) * 0.35f) * fogGain;
            FogFrame span = Game.FogFor(at, g, farVoxels, 65f, false);
            float spanStart = span.PlaceStart, spanEnd = span.PlaceEnd;

            // A negative atmosphere value means the biome does not set it, so the graphics config
            // value is used instead; every field below that has a >= 0 test follows the same rule.
            float drift = at.FogDriftSpeed >= 0f ? at.FogDriftSpeed : g.FogDriftSpeed;
            _driftCells = WeatherSafety.AdvanceFogDrift(_driftCells, drift, dt, cfg);

            float baseMetres = at.FogBaseMetres >= 0f ? at.FogBaseMetres : g.FogBaseMetres;
            // When fog follows the ground, the target floor is the base height plus 64 voxels;
            // otherwise it is just the base height in voxels.
            float cap = at.FogFollowsGround ? 64f + WorldScale.ToVoxels(baseMetres) : WorldScale.ToVoxels(baseMetres);
            // The first sample snaps straight to the target so there is no ease up from zero;
            // later samples ease toward it over dt.
            _floorVoxels = _placed ? WeatherSafety.EaseFogFloor(_floorVoxels, cap, dt, cfg) : cap;
            _placed = true;

            WeatherLook look = keeper.Look;
            // Each entry is identified only by its position, so inserting or moving one shifts
            // every index after it.
            return new[]
            {
                keeper.Strength,
                clear.X, clear.Y, clear.Z,
                blotted.X, blotted.Y, blotted.Z,
                blot.X, blot.Y, blot.Z,
                Brightness(onFog),
                Brightness(sunless),
                spanStart, spanEnd,
                g.Exposure * at.ExposureScale,
                g.Saturation * at.SaturationScale,
                at.DaylightCeiling,
                at.ShadowScale,
                at.FogDensity >= 0f ? at.FogDensity : g.FogDensity,
                at.FogCoverage >= 0f ? at.FogCoverage : g.FogCoverage,
                _floorVoxels,
                WorldScale.ToVoxels(at.FogFadeMetres >= 0f ? at.FogFadeMetres : g.FogFadeMetres),
                WorldScale.ToVoxels(at.FogCloudSizeMetres >= 0f ? at.FogCloudSizeMetres : g.FogCloudSizeMetres),
                WorldScale.ToVoxels(at.FogMaxDistanceMetres >= 0f ? at.FogMaxDistanceMetres : g.FogMaxDistanceMetres),
                (float)_driftCells,
                gain, fogGain,
                keeper.DeckMetres, keeper.CloudCover,
                PrecipLattice.Count(cfg.PrecipMaxDrops, look.PrecipDensity, keeper.Strength),
                WeatherAirs.GroundHaze(look, keeper.Strength).W
            };
        }
    }

    /// <summary>
    /// Uses the Rec. 709 luma weights, which sum to 1, so (1,1,1) gives 1.0 and pure green gives
    /// 0.7152.
    /// </summary>
    private static float Brightness(Vector3 color) =>
        0.2126f * color.X + 0.7152f * color.Y + 0.0722f * color.Z;

    /// <summary>
    /// Walks every ring outward at 36 points each and requires severity never to drop. The home
    /// point at the origin must then read strictly below the last reading.
    /// </summary>
    private static bool SeverityNeverFallsGoingOutward()
    {
        // Swap returns the config it replaces, and the finally block restores it even when the
        // check fails early.
        WeatherConfig saved = WeatherTuning.Swap(new WeatherConfig());
        try
        {
            float previous = float.NegativeInfinity;
            for (int ring = 0; ring < WorldRings.Count; ring++)
            {
                // Samples 8 voxels inside the ring's outer radius; the int casts below truncate
                // toward zero, which only pulls points further inward.
                int radius = WorldRings.OuterRadiusVoxels(ring) - 8;
                for (int step = 0; step < 36; step++)
                {
                    // Steps of Tau/36 are 10 degrees apart, so the 36 steps cover one full circle.
                    int x = (int)(radius * MathF.Cos(step * MathF.Tau / 36f));
                    int z = (int)(radius * MathF.Sin(step * MathF.Tau / 36f));
                    float severity = WeatherSeverity.At(WorldRings.RingAt(x, z));
                    // previous carries across rings as well as steps, so a dip between the last
                    // point of one ring and the first of the next also fails.
                    if (severity < previous)
                    {
                        Console.WriteLine($"    ring {ring} at ({x},{z}) reads severity {severity}, under the ring before it at {previous}");
                        return false;
                    }
                    previous = severity;
                }
            }

            float home = WeatherSeverity.At(WorldRings.RingAt(0, 0));
            // previous now holds the highest reading seen, so a home value equal to it fails too.
            if (home >= previous)
            {
                Console.WriteLine($"    home reads {home}, not below the last ring's {previous}");
                return false;
            }
            return true;
        }
        finally
        {
            WeatherTuning.Swap(saved);
        }
    }

    private static bool SeverityLadderClampsAtBothEnds()
    {
        WeatherConfig ladder = new WeatherConfig();
        // Three entries: home, a middle rung and the outermost rung. The checks below compare
        // against them exactly.
        ladder.SeverityByRing = new[] { 0.1f, 0.5f, 0.9f };
        WeatherConfig saved = WeatherTuning.Swap(ladder);
        try
        {
            // Four times the edge radius lies past every ring, so this expects RingAt and At
            // together to clamp to the last entry.
            float farOut = WeatherSeverity.At(WorldRings.RingAt(WorldRings.EdgeRadiusVoxels * 4, 0));
            float lastRing = WeatherSeverity.At(WorldRings.Count - 1);
            if (farOut != lastRing || lastRing != 0.9f)
            {
                Console.WriteLine($"    four edges out reads {farOut}, the last ring reads {lastRing}; both should be the ladder's last entry 0.9");
                return false;
            }
            // A negative ring index is expected to clamp to the first entry.
            if (WeatherSeverity.At(-3) != 0.1f)
            {
                Console.WriteLine($"    a negative ring reads {WeatherSeverity.At(-3)}, not home's 0.1");
                return false;
            }
            return true;
        }
        finally
        {
            WeatherTuning.Swap(saved);
        }
    }

    /// <summary>
    /// Cross-checks the blizzard gate against a ground rule: mountain biomes, a snow surface, or a
    /// snow mantle above voxel height 176.
    /// </summary>
    private static bool BlizzardFollowsSnowyGround()
    {
        // The fixed seed makes FindBiome return the same columns on every run. Reset clears any
        // biome rules left by an earlier check.
        TerrainGenerator terrain = new TerrainGenerator(20260904);
        BiomeRules.Reset();
        int snowLine = 176;
        Dictionary<Biome, (int X, int Z)> found = new();

        foreach (Biome biome in Enum.GetValues<Biome>())
        {
            (int X, int Z)? spot = BiomeForgeScreen.FindBiome(terrain, biome);
            if (!spot.HasValue)
                continue;

            (int X, int Z) at = spot.Value;
            // Spots are kept so the second loop can re-test named biomes at their own columns.
            found[biome] = at;
            int height = terrain.NaturalHeight(at.X, at.Z);
            BiomeInfo info = Biomes.Get(biome);
            bool mountain = biome == Biome.Mountains || biome == Biome.MegaMountains;
            bool snowy = mountain || info.Surface == BlockType.Snow || (info.Mantle == BlockType.Snow && height > snowLine);
            if (WeatherGates.CanHost(WeatherKind.Blizzard, biome, height) != snowy)
            {
                Console.WriteLine($"    {biome} at ({at.X},{at.Z}), {height} voxels up, surface {info.Surface}, mantle {info.Mantle}: the ground says {(snowy ? "snow" : "no snow")} and the gate says otherwise");
                return false;
            }
        }

        // A named biome that the seed does not produce counts as a failure, so the check cannot
        // pass without testing it.
        foreach ((Biome biome, bool expected) in new[] { (Biome.Tundra, true), (Biome.Desert, false), (Biome.WickedPlains, false) })
        {
            if (!found.TryGetValue(biome, out (int X, int Z) at))
            {
                Console.WriteLine($"    {biome} was not found on this seed, so its column went unchecked");
                return false;
            }
            if (WeatherGates.CanHost(WeatherKind.Blizzard, biome, terrain.NaturalHeight(at.X, at.Z)) != expected)
            {
                Console.WriteLine($"    {biome}'s own column should read {(expected ? "snow" : "no snow")}");
                return false;
            }
        }

        // 190 is above the 176 snow line, so here a snow mantle alone is enough and the height
        // part of the rule drops out.
        int highGround = 190;
        foreach (Biome biome in Enum.GetValues<Biome>())
        {
            BiomeInfo info = Biomes.Get(biome);
            bool mountain = biome == Biome.Mountains || biome == Biome.MegaMountains;
            bool snowy = mountain || info.Surface == BlockType.Snow || info.Mantle == BlockType.Snow;
            if (WeatherGates.CanHost(WeatherKind.Blizzard, biome, highGround) != snowy)
            {
                Console.WriteLine($"    {biome} at 95 m wears a {info.Mantle} mantle, so it should {(snowy ? "" : "not ")}blizzard");
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// First, the four mountain biomes must refuse a tornado at every listed height. Then, with
    /// those biomes switched off, high columns that other biomes take over must refuse one as well.
    /// </summary>
    private static bool TornadoStaysOffMountains()
    {
        foreach (Biome biome in new[] { Biome.Mountains, Biome.MegaMountains, Biome.Ashpeaks, Biome.Stormcrown })
        {
            foreach (int height in new[] { 0, 100, 220, 512 })
            {
                if (WeatherGates.CanHost(WeatherKind.Tornado, biome, height))
                {
                    Console.WriteLine($"    {biome} at {height} voxels would host a tornado");
                    return false;
                }
            }
        }

        // A Guid in the folder name keeps separate runs from sharing or clobbering one database.
        string folder = Path.Combine(Path.GetTempPath(), "belnozo_weather_biomes_" + Guid.NewGuid().ToString());
        try
        {
            BiomeDatabase database = new BiomeDatabase(folder);
            database.Load();
            foreach (BiomeBlueprint blueprint in database.All)
            {
                string id = blueprint.Id;
                if (id == "Mountains" || id == "MegaMountains" || id == "Ashpeaks" || id == "Stormcrown")
                    blueprint.Enabled = false;
            }
            // The adopted rules stay in force until the finally block calls Reset.
            BiomeRules.Adopt(database);

            TerrainGenerator terrain = new TerrainGenerator(20260904);
            int sampled = 0;
            for (int ring = 1; ring <= 12; ring++)
            {
                for (int step = 0; step < 36; step++)
                {
                    // Radii run from 1024 to 12288 voxels in 1024 steps, with 36 points on each
                    // circle.
                    int radius = ring * 1024;
                    int x = (int)(radius * MathF.Cos(step * MathF.Tau / 36f));
                    int z = (int)(radius * MathF.Sin(step * MathF.Tau / 36f));
                    int height = terrain.NaturalHeight(x, z);
                    // Only columns above 160 voxels are tested, since those are the ones the
                    // tornado gate's height clause must catch.
                    if (height <= 160)
                        continue;

                    sampled++;
                    Biome biome = terrain.NaturalBiome(x, z);
                    if (biome is Biome.Mountains or Biome.MegaMountains or Biome.Ashpeaks or Biome.Stormcrown)
                    {
                        Console.WriteLine($"    ({x},{z}) still reads {biome} with the mountain biomes switched off, so the substitution never happened");
                        return false;
                    }
                    if (WeatherGates.CanHost(WeatherKind.Tornado, biome, height))
                    {
                        Console.WriteLine($"    ({x},{z}) is {height} voxels up and reads {biome}; the gate offered a tornado on a substituted ridge");
                        return false;
                    }
                }
            }

            // If no column rose above 160, the second half tested nothing, so the check fails
            // instead of passing emptily.
            if (sampled == 0)
            {
                Console.WriteLine("    no column above the mountain line was sampled, so the height clause went untested");
                return false;
            }
            return true;
        }
        finally
        {
            BiomeRules.Reset();
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
        }
    }
}
