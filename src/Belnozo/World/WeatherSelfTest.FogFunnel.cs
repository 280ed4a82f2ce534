/*
 * Checks that fog, shader preprocessing, thunder and tornado code keep their promises. Each method
 * returns true on a pass, and writes indented console lines saying what it saw, always on a
 * failure and in some checks also on a pass. The fog checks feed each biome's air through
 * Game.FogFor, Game.FogDensityFor and FogLaw.Weight. The shader checks run ShaderProgram's
 * preprocessor and search the text it returns. The strike checks step ThunderQueue, TornadoMotion
 * and Debris sixty times a second with fixed seeds, so runs repeat. Two checks change process-wide
 * state, Sfx.Override and the weather tuning, and restore it in a finally block. A "FLOOR" failure
 * means the fixture left nothing to disprove.
 */
using System.Numerics;
using Belnozo.Audio;
using Belnozo.Core;
using Belnozo.Rendering;
using Belnozo.World.Lightning;

namespace Belnozo.World;

/// <summary>Proves, without a window or a GL context, that the weather keeps its defaults and its promises.</summary>
public static partial class WeatherSelfTest
{
    [System.Serializable]
    sealed partial class WeatherChecks
    {
        /// <summary>Scattering only ever *localises* fog: for every biome, at the surface and underground, at
        /// every view distance, the plain fog hazes inside the drawn world and carries fog banks, while the
        /// scattered fog has neither under a dungeon roof.</summary>
        internal bool ScatteringLocalisesFog()
        {
            // Every air is resolved and rendered under the current graphics tuning, so the result
            // holds for the settings the game runs with rather than a fixed fixture.
            GraphicsConfig graphics = GraphicsTuning.Current;
            // airsChecked counts every resolved air. unattenuatedInside counts airs whose open-air
            // fog weighs more than zero at the view distance. scattered counts airs with a
            // positive fog density in the open. The last two feed the floor test at the end.
            int airsChecked = 0, unattenuatedInside = 0, scattered = 0;
            // Holds one line per failing site; every site is gathered before any is reported, so a
            // run shows how widely the rule breaks.
            List<string> diverged = new();

            foreach (int fogRadius in FogRadii)
            {
                // Radii are in chunks and the code takes 32 voxels to a chunk, so a radius of 8
                // gives a view distance of 256 voxels and a floor align distance of 128.
                float viewDistance = fogRadius * 32;
                float floorAlignDistance = viewDistance * 0.5f;

                foreach (Biome biome in Enum.GetValues<Biome>())
                {
                    BiomeAir air = BiomeAirs.Get(biome);
                    // Each biome is tried twice, with its surface air and with its air sixty
                    // metres down, so underground airs are held to the same rule.
                    foreach ((string depth, BiomeAtmosphere atmosphere) in new[]
                    {
                        ("at the surface", air.Surface), ("sixty metres down", air.At(60f)),
                    })
                    {
                        BiomeAtmosphere resolved = WeatherAirs.Resolve(atmosphere, graphics, floorAlignDistance);
                        airsChecked++;
                        // 64f is passed in the same position to FogFor and to every FogLaw.Weight
                        // call here, so each frame is built and weighed with the same value.
                        FogFrame rendered = Game.FogFor(resolved, graphics, viewDistance, 64f, inDungeon: false);
                        // Weighing at exactly viewDistance asks whether the plain fog still hazes
                        // at the edge of the drawn world.
                        if (FogLaw.Weight(rendered, viewDistance, 64f) > 0)
                            unattenuatedInside++;
                        if (Game.FogDensityFor(resolved, graphics, inDungeon: false) > 0)
                            scattered++;

                        // The same resolved air is rebuilt with inDungeon set to true; only that
                        // flag differs from the open-air frame above, so any haze left is the
                        // roof's doing.
                        FogFrame localised = Game.FogFor(resolved, graphics, viewDistance, 64f,
                            inDungeon: true);
                        float banks = Game.FogDensityFor(resolved, graphics, inDungeon: true);
                        // Any nonzero density under the roof counts, negative included, since the
                        // test is against zero rather than greater than zero.
                        if (banks != 0)
                            diverged.Add($"{biome} {depth} at {fogRadius} chunks: banks at {banks}");

                        // under a dungeon roof the scattered fog must weigh nothing out to twice the view distance
                        for (int sample = 0; sample <= 64; sample++)
                        {
                            // Sixty-five samples run from 0 to twice the view distance. At a view
                            // distance of 256 they step by 8 voxels and end at 512, past the edge
                            // of the drawn world.
                            float distance = 2 * viewDistance * sample / 64;
                            float weight = FogLaw.Weight(localised, distance, 64f);
                            if (weight != 0)
                            {
                                diverged.Add($"{biome} {depth} at {fogRadius} chunks: haze weighs {weight:0.####} " +
                                    $"at {distance:0} voxels under the roof");
                                // One failing distance is enough for each air; breaking keeps the
                                // list to one line per biome and depth.
                                break;
                            }
                        }
                    }
                }
            }

            // If no air hazes or none carries banks, the dungeon rule would be met trivially, so
            // the check fails instead of passing on nothing.
            if (unattenuatedInside == 0 || scattered == 0)
            {
                Console.WriteLine($"    FLOOR: of {airsChecked} airs, {unattenuatedInside} haze inside the drawn " +
                    $"world and {scattered} carry fog banks - nothing to take away");
                return false;
            }

            if (diverged.Count > 0)
            {
                // Only the first four sites are printed, to keep the console short when many airs
                // break at once.
                foreach (string site in diverged.Take(4))
                { Console.WriteLine($"    {site}"); }
                return false;
            }

            Console.WriteLine($"    {airsChecked} airs over {Enum.GetValues<Biome>().Length} biomes x 2 depths x " +
                $"{FogRadii.Length} view distances: {unattenuatedInside} haze inside the " +
                $"drawn world and {scattered} carry fog banks in the open; under a dungeon roof, none of either at any of 65 distances");
            return true;
        }

        /// <summary>A preview is a different camera drawing without an air, so its haze must be discarded and
        /// not left over - both the compiled uniforms and the law's own view of them.</summary>
        internal bool PreviewsClearTheFog()
        {
            GraphicsConfig graphics = GraphicsTuning.Current;
            // Two sinks record the uniform names that each frame's Apply sets, so the world's
            // frame and the preview's empty frame can be compared name by name.
            RecordingUniformSink inWorld = new(), inPreview = new();
            const float RunOut = 12288f;
            // Whitepan's surface air at a run-out of 12288 voxels stands for a world frame; it is
            // needed here only for the uniform names it sets.
            FogFrame world = Game.FogFor(BiomeAirs.Get(Biome.Whitepan).Surface, graphics, RunOut, 64f,
                inDungeon: false);
            world.Apply(inWorld);
            FogFrame.None.Apply(inPreview);

            // With fewer than eight names, the set comparison below has little to catch, so the
            // check fails as a floor.
            if (inWorld.Names.Count < 8)
            {
                Console.WriteLine($"    FLOOR: the world's fog is only {inWorld.Names.Count} uniforms, so this proves almost nothing");
                return false;
            }

            // Both differences are taken. A name that only the world sets would stay in the
            // program across a preview. A name that only the preview sets means the two frames do
            // not describe the same uniforms. Ordinal comparison keeps names case-exact.
            List<string> leftOver = inWorld.Names.Except(inPreview.Names, StringComparer.Ordinal).ToList();
            List<string> foreign = inPreview.Names.Except(inWorld.Names, StringComparer.Ordinal).ToList();
            if (leftOver.Count > 0 || foreign.Count > 0)
            {
                if (leftOver.Count > 0)
                    Console.WriteLine($"    a preview never sets {string.Join(", ", leftOver)}, so it keeps the world's");
                if (foreign.Count > 0)
                    Console.WriteLine($"    a preview sets {string.Join(", ", foreign)}, which the world does not");
                return false;
            }

            // FogFrame.None is weighed a million voxels out, far past any view distance, and must
            // weigh exactly zero there.
            float distance = FogLaw.Weight(FogFrame.None, 1_000_000, 64);
            if (distance != 0)
            {
                Console.WriteLine($"    a preview's own fog weighs {distance:0.######} at a million voxels");
                return false;
            }

            // the two preview sites are pinned in the source tree, not in the compiled program - so read the
            // sources and require that each one that draws under its own camera pushes FogFrame.None
            string? source = WeatherSelfTest.SourceTree();
            // A null source root counts as a failure rather than a skip, so a build run without
            // its sources cannot pass this check.
            if (source == null)
            {
                Console.WriteLine($"    FLOOR: the source tree is not beside the executable, so the preview sites went unread");
                return false;
            }

            // Both paths are fixed under the source root; a missing file throws from
            // File.ReadAllText instead of failing the check.
            string game = File.ReadAllText(Path.Combine(source, "Belnozo", "Core", "Game.cs"));
            string renderer = File.ReadAllText(Path.Combine(source, "Belnozo", "Rendering",
            "SceneRenderer.cs"));

            (string Name, string File, string Snippet)[] sites =
            [
                ("Game.UsePreviewLighting", game,
                 WeatherSelfTest.Between(game, "private void UsePreviewLighting()",
                     "private static float FirelightFlicker")),
                ("SceneRenderer.DrawCharacterCard", renderer,
                 WeatherSelfTest.Between(renderer, "public void DrawCharacterCard(", "_gl.Disable(EnableCap.ScissorTest)")),
            ];
            // Each site adds one line per problem: its snippet was not found, it never applies
            // FogFrame.None, or its whole file sets a fog uniform by hand.
            List<string> unclearedSites = [];
            foreach ((string name, string file, string snippet) in sites)
            {
                // An empty snippet is taken to mean a start or end marker was not found, so the
                // check fails instead of searching an empty string.
                if (snippet.Length == 0)
                {
                    unclearedSites.Add($"{name} is not in the source where this check looks for it");
                    continue;
                }
                if (!snippet.Contains("FogFrame.None.Apply", StringComparison.Ordinal))
                    unclearedSites.Add($"{name} never pushes FogFrame.None, so it draws with whatever haze the last world frame left in the program");
                // This search runs over the whole file, not the snippet, so a hand-set "uFog"
                // uniform anywhere in Game.cs or SceneRenderer.cs fails the site read from that
                // file.
                if (file.Contains("SetFloat(\"uFog", StringComparison.Ordinal))
                    unclearedSites.Add($"{name}'s file pushes a fog uniform by hand instead of through a frame");
            }

            if (unclearedSites.Count > 0)
            {
                foreach (string problem in unclearedSites)
                { Console.WriteLine($"    {problem}"); }
                return false;
            }
            Console.WriteLine($"    {inWorld.Names.Count} fog uniforms, the same set from the world and from a preview; " +
                $"a preview's frame weighs nothing at a million voxels");
            Console.WriteLine($"    and both preview sites push it: " +
                $"{string.Join(" and ", sites.Select(p => p.Name))}, neither file pushing a fog uniform by hand");

            return true;
        }

        /// <summary>`#version` on the first line, then each define once, then the shader's own numbering
        /// back - also when a comment header stands above the `#version`.</summary>
        internal bool DefinesFollowTheVersion()
        {
            // voxel.vert is preprocessed with two defines. Lines are split on '\n' and stripped of
            // a trailing '\r', so a file saved with CRLF endings compares the same.
            string[] lines = ShaderProgram.Preprocess(Path.Combine(Paths.Shaders, "voxel.vert"),
                new[] { "LOD", "FADE" }).Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
            // At least four lines are indexed below: the #version, the two defines and the #line
            // directive.
            if (lines.Length < 4 || !lines[0].StartsWith("#version", StringComparison.Ordinal))
            {
                Console.WriteLine($"    the first line of the compiled voxel.vert is \"{(lines.Length > 0 ? lines[0] : "")}\", not its #version");
                return false;
            }
            string[] expected = { "#define LOD", "#define FADE" };
            for (int i = 0; i < expected.Length; i++)
                if (lines[i + 1] != expected[i])
                {
                    Console.WriteLine($"    line {i + 2} of the compiled voxel.vert is \"{lines[i + 1]}\", not \"{expected[i]}\"");
                    return false;
                }
            // Counting over every line catches a define that was inserted twice or also appears in
            // the shader body.
            foreach (string define in expected)
            {
                int count = lines.Count(l => l == define);
                if (count != 1)
                {
                    Console.WriteLine($"    \"{define}\" appears {count} times in the compiled voxel.vert");
                    return false;
                }
            }
            if (lines[expected.Length + 1] != "#line 2 0")
            {
                Console.WriteLine($"    the defines are followed by \"{lines[expected.Length + 1]}\", not the \"#line 2 0\" that gives " +
                    $"voxel.vert its own numbering back");
                return false;
            }

            //  a shader that opens with comments keeps them above its #version; the define goes after the
            //  #version, the numbering back after it.
            string[] commented = ShaderProgram.PreprocessSource(
                "// what this shader is for\n/* and a second thought */\n#version 330 core\nvoid main() {}\n",
                "a commented shader", ["LOD"]).Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
            if (commented.Length < 6 || commented[2] != "#version 330 core" || commented[3] != "#define LOD" ||
                commented[4] != "#line 4 0")
            {
                Console.WriteLine($"    a shader whose header sits above its #version compiles as \"{string.Join(" | ", commented.Take(5))}\"");
                return false;
            }

            Console.WriteLine($"    voxel.vert compiles as {lines.Length} lines: #version, then {string.Join(" and ", expected)}, each once, then its own numbering back");
            Console.WriteLine($"    and a shader whose comment header stands above its #version takes its defines at the same place");
            return true;
        }

        /// <summary>Both shaders compile with exactly one spliced copy of the fog law, its guarded window
        /// width and their own line numbering back after it; an include that cannot be found throws.</summary>
        internal bool FogLawIsSplicedOnce()
        {
            string injection = "#line 1 1\n// THE FOG LAW.";
            List<string> problems = [];
            foreach (string file in new[] { "voxel.frag", "weather.vert" })
            {
                string compiled = ShaderProgram.Preprocess(Path.Combine(Paths.Shaders, file), null);
                // Exactly one marker is required, so a missing splice and a doubled splice both
                // fail.
                int copies = WeatherSelfTest.Occurrences(compiled, injection);
                if (copies != 1)
                    problems.Add($"{file} compiles with {copies} splices of the fog law, not one");
                if (compiled.Contains("#include", StringComparison.Ordinal))
                    problems.Add($"{file} still has an #include in it after splicing");
                // The guarded width is matched as literal text, so only this exact spelling of the
                // guard passes.
                if (!compiled.Contains("max(uFogEnd - uFogStart, FogNarrowest)", StringComparison.Ordinal))
                    problems.Add($"{file} compiles with a fog law that divides by an unguarded window width");
            }

            string voxel = ShaderProgram.Preprocess(Path.Combine(Paths.Shaders, "voxel.frag"), null);
            string vertex = ShaderProgram.Preprocess(Path.Combine(Paths.Shaders, "weather.vert"), null);
            // Both call sites are matched as exact text: the ground must mix through fogWeight
            // with these three arguments, and the drops must scale aFog by fogPlaceWeight(dist).
            if (!voxel.Contains("mix(color, uFogColor, fogWeight(vViewDistance, vWorld.y, vEmissive))", StringComparison.Ordinal))
                problems.Add("voxel.frag does not mix its colour towards the fog through fogWeight(vViewDistance, vWorld.y, vEmissive)");
            if (!vertex.Contains("aFog * fogPlaceWeight(dist)", StringComparison.Ordinal))
                problems.Add("weather.vert does not take the drops' haze from the law's own place window");

            foreach (string file in new[] { "voxel.frag", "weather.vert" })
            {
                // The raw file, not the compiled text, is searched for its first line that begins
                // with #include after leading whitespace. Its zero-based index fixes where the
                // shader's own numbering must resume.
                int include = Array.FindIndex(File.ReadAllLines(Path.Combine(Paths.Shaders, file)),
                    l => l.TrimStart().StartsWith("#include", StringComparison.Ordinal));
                if (include < 0)
                {
                    problems.Add($"{file} does not include the fog law at all");
                    continue;
                }
                string compiled = ShaderProgram.Preprocess(Path.Combine(Paths.Shaders, file), null);
                string directive = $"#line {include + 2} 0";
                if (WeatherSelfTest.Occurrences(compiled, injection) != 1)
                    problems.Add($"{file}'s spliced law is not opened with its own numbering");
                if (!compiled.Contains(directive + "\n", StringComparison.Ordinal))
                    problems.Add($"{file} never gets its own numbering back after the law: no \"{directive}\" in the compiled text");
            }

            //  and an include the loader cannot find throws and names the file
            string unknownInclude = "";
            // Only InvalidOperationException is caught. Any other exception ends the whole check,
            // and a call that throws nothing leaves the message empty.
            try
            {
                ShaderProgram.PreprocessSource("#version 330 core\n#include \"no-such-law.glsl\"\nvoid main() {}\n",
                    "a made-up shader", null);
            }
            catch (InvalidOperationException thrown)
            {
                unknownInclude = thrown.Message;
            }
            // An empty message fails as well, since it cannot contain the file name; the report
            // then says the include was spliced quietly.
            if (!unknownInclude.Contains("no-such-law.glsl", StringComparison.Ordinal))
                problems.Add("an include of a file that does not exist " +
                    $"{(unknownInclude.Length == 0 ? "was spliced quietly" : "threw \"" + unknownInclude + "\", which does not name it")}");

            if (problems.Count > 0)
            {
                foreach (string problem in problems) { Console.WriteLine($"    {problem}"); }
                return false;
            }

            Console.WriteLine($"    voxel.frag and weather.vert each compile with exactly one copy of fog.glsl, its guarded width and " +
                $"no #include left; the ground mixes through fogWeight and the drops through fogPlaceWeight; an unknown include throws and names the file");
            return true;
        }

        // ----------------------------------------------------------------- the strike

        /// <summary>Thunder is queued where the bolt lands and comes due at the flash plus that distance over
        /// the speed of sound, so it is never heard before its lightning could have been.</summary>
        internal bool ThunderArrivesAtTheSpeedOfSound()
        {
            WeatherConfig weather = WeatherTuning.Current;
            // Setting Sfx.Override routes every sound played during the check into the recorder,
            // so calls can be counted and inspected.
            Recorder recorder = new();
            Sfx.Override = recorder;
            try
            {
                Vector3 player = new(0, 100, 0);
                ThunderQueue farQueue = new();
                // The far strike sits one second of sound travel away along x, so with the flash
                // at 10 s its thunder is due at 11 s. The near strike is a tenth of that distance
                // along z and is due at 10.1 s.
                Vector3 farStrike = player + new Vector3(WorldScale.ToVoxels(weather.SpeedOfSoundMetresPerSecond), 0, 0);
                farQueue.Enqueue(farStrike, player, flashTime: 10f, weather);
                ThunderQueue nearQueue = new();
                Vector3 nearStrike = player + new Vector3(
                    0, 0, WorldScale.ToVoxels(weather.SpeedOfSoundMetresPerSecond / 10f));
                nearQueue.Enqueue(nearStrike, player, flashTime: 10f, weather);

                // Each queue is first played just before its due time, at 10.9 s and 10.05 s. Both
                // must play nothing, and the recorder must stay empty.
                if (farQueue.Play(10.9f, player, weather) != 0 || nearQueue.Play(10.05f, player, weather) != 0 ||
                    recorder.Calls.Count != 0)
                {
                    Console.WriteLine($"    thunder was heard before its sound could have arrived: {recorder.Describe()}");
                    return false;
                }

                // At 11.05 s the far thunder is due and exactly one sound may play. The near queue
                // is not played again until 10.15 s, so the recorder holds the far call at index 0
                // and the near call at index 1.
                int farPlayed = farQueue.Play(11.05f, player, weather);
                if (farPlayed != 1 || recorder.Calls.Count != 1)
                {
                    Console.WriteLine($"    a strike {weather.SpeedOfSoundMetresPerSecond} m away played " +
                        $"{recorder.Calls.Count} sound(s) by 1.05 s: {recorder.Describe()}");
                    return false;
                }
                Recorder.Call far = recorder.Calls[0];
                // The far strike is expected to play as an unplaced roll, and the near one below
                // as a placed crack.
                if (far.Name != "thunder_roll" || far.Position != null)
                {
                    Console.WriteLine($"    the far strike played {far.Name} {(far.Position.HasValue ? "placed at " + far.Position : "unplaced")}; " +
                        $"an unplaced thunder_roll was due");
                    return false;
                }

                int nearPlayed = nearQueue.Play(10.15f, player, weather);
                if (nearPlayed != 1 || recorder.Calls.Count != 2)
                {
                    Console.WriteLine($"    a strike {weather.SpeedOfSoundMetresPerSecond / 10f} m away played {recorder.Calls.Count - 1} sound(s) by 0.15 s");
                    return false;
                }
                Recorder.Call near = recorder.Calls[1];
                if (near.Name != "thunder_crack" || near.Position == null)
                {
                    Console.WriteLine($"    the near strike played {near.Name} {(near.Position == null ? "unplaced" : "placed")}; a placed thunder_crack was due");
                    return false;
                }

                //  The crack is placed a few voxels from the listener toward the bolt - on the same bearing,
                //  and nowhere near the bolt itself.
                Vector3 crackAt = near.Position.GetValueOrDefault();
                // strikeMetres is the distance in voxels between the crack and the listener, as
                // the message prints it.
                float strikeMetres = Vector3.Distance(crackAt, player);
                // The crack must be no more than 9 voxels from the listener and at least 9 from
                // the bolt.
                if (strikeMetres > 9f || Vector3.Distance(crackAt, nearStrike) < 9f)
                {
                    Console.WriteLine($"    the crack was placed {strikeMetres:0.0} voxels from the listener, " +
                        $"{Vector3.Distance(crackAt, nearStrike):0.0} from the strike; it should sit a few voxels toward the strike, never at it");
                    return false;
                }
                // The near strike lies on the +z axis from the player, so a crack on its bearing
                // has all its offset in Z: the Z offset must equal its distance from the listener
                // within 0.001.
                if (MathF.Abs((crackAt - player).Z - strikeMetres) > 0.001f)
                {
                    Console.WriteLine($"    the crack was placed at {crackAt - player} from the listener, not along the strike's bearing");
                    return false;
                }
                // The expected volume is WeatherVolume times one minus the strike's distance in
                // metres over ThunderFarMetres, clamped between FadeSeconds and 1. The far strike
                // is ten times as far away, so it must also play quieter than the near one.
                float farVolume = weather.WeatherVolume * System.Math.Clamp(
                    1f - weather.SpeedOfSoundMetresPerSecond / weather.ThunderFarMetres, FadeSeconds, 1f);
                float nearVolume = weather.WeatherVolume * System.Math.Clamp(
                    1f - weather.SpeedOfSoundMetresPerSecond / 10f / weather.ThunderFarMetres, FadeSeconds, 1f);
                if (MathF.Abs(far.Volume - farVolume) > 0.0001f || MathF.Abs(near.Volume - nearVolume) > 0.0001f ||
                    far.Volume >= near.Volume)
                {
                    Console.WriteLine($"    the roll plays at {far.Volume:0.000} and the crack at {near.Volume:0.000}; " +
                        $"{farVolume:0.000} and {nearVolume:0.000} were due");
                    return false;
                }

                ThunderQueue distant = new();
                distant.Enqueue(farStrike, player, 10f, weather);
                // A fresh queue for the far strike must yield exactly one pending thunder from
                // Due(110f); Single throws if there are none or several.
                ThunderQueue.Pending delayed = distant.Due(110f).Single();
                // That thunder's due time must be within 0.02 s of one second after the flash at
                // 10 s.
                if (MathF.Abs(delayed.Due - 10f - 1f) > 0.02f)
                {
                    Console.WriteLine($"    a strike {weather.SpeedOfSoundMetresPerSecond} m away is due {delayed.Due - 10f:0.000} s after the flash, not about a second");
                    return false;
                }
                return true;
            }
            finally
            {
                // This runs even when the check throws, so sounds played after the test reach
                // their normal output.
                Sfx.Override = null;
            }
        }

        /// <summary>A funnel driven into a mountain wall turns rather than climbing it or lifting, and one boxed
        /// in by mountains on every side lifts within ten seconds.</summary>
        internal bool FunnelTurnsAtMountains()
        {
            WeatherConfig weather = WeatherTuning.Current;
            // Seed 4 fixes the random draws taken by TornadoMotion.Step, so the wall run repeats
            // exactly.
            Random rng = new(4);
            // The same vector is passed to every step of both runs below.
            Vector2 noDrag = new(400, 0);
            // The funnel touches down at x = 100 on ground height 100, with heading 0 and a 240 s
            // life, 100 voxels short of the wall.
            TornadoState fixture = TornadoState.TouchDown(new Vector2(100, 0), 100, heading: 0,
                life: 240, weather.TornadoSpinRadiansPerSecond);

            float nearestMountain = float.NegativeInfinity;
            // The run lasts two minutes at 60 steps a second. The first predicate calls every x at
            // or past 200 mountain ground, the second gives height 100 everywhere, and the leash
            // is 10000 voxels.
            for (float elapsed = 0; elapsed < 120; elapsed += 1 / 60f)
            {
                TornadoMotion.Step(ref fixture, 1 / 60f, noDrag,
                    (x, z) => x >= 200, (x, z) => 100,
                    leashVoxels: 10000, rng, weather);
                // nearestMountain holds the greatest x reached, which is the funnel's closest
                // approach to the wall.
                nearestMountain = MathF.Max(nearestMountain, fixture.Ground.X);
                // A plain wall leaves room to turn, so the check fails if the funnel lifts within
                // the two minutes or stands past x = 200.
                if (!fixture.Alive)
                {
                    Console.WriteLine($"    the funnel lifted at {elapsed:0.0} s against a plain wall, which is not a box");
                    return false;
                }
                if (fixture.Ground.X > 200)
                {
                    Console.WriteLine($"    at {elapsed:0.0} s the funnel stood at x = {fixture.Ground.X:0.0}, on mountain ground");
                    return false;
                }
            }
            // If the funnel never came within 50 voxels of the wall, that is, x never reached 150,
            // it never had to turn, so the check fails as untested.
            if (nearestMountain < (200 - 50))
            {
                Console.WriteLine($"    the funnel never came within fifty voxels of the wall (x peaked at {nearestMountain:0.0}), so the turn went untested");
                return false;
            }

            //  a mountain on every side: there is nowhere to turn to, so the funnel must lift
            TornadoState boxed = TornadoState.TouchDown(new Vector2(100, 0), 100, 0, 240, weather.TornadoSpinRadiansPerSecond);
            // Every cell except (100, 0) is mountain. The loop ends early once the funnel is no
            // longer alive, and the funnel must be dead before ten seconds run out.
            for (float elapsed = 0; elapsed < 10 && boxed.Alive; elapsed += 1 / 60f)
                TornadoMotion.Step(ref boxed, 1 / 60f, noDrag,
                    (x, z) => x != 100 || z != 0, (x, z) => 100, leashVoxels: 10000, rng, weather);
            if (boxed.Alive)
            {
                Console.WriteLine($"    ten seconds boxed in by mountains and the funnel still stands at " +
                    $"({boxed.Ground.X:0},{boxed.Ground.Y:0})");
                return false;
            }

            return true;
        }

        /// <summary>With the seek turned off, the leash alone keeps the funnel within 110 m of the player
        /// over ten minutes, and the funnel wanders past 90 m so that the leash is tested at all.</summary>
        internal bool LeashHoldsWithoutSeek()
        {
            // Swap installs a config with TornadoSeek set to 0 and returns the config it replaced,
            // which the finally block puts back.
            WeatherConfig restore = WeatherTuning.Swap(new WeatherConfig { TornadoSeek = 0f });
            try
            {
                WeatherConfig weather = WeatherTuning.Current;
                // Seed 6 makes the wander repeatable.
                Random rng = new(6);
                Vector2 noDrag = Vector2.Zero;
                // The leash is 100 metres converted to voxels; the limits below convert 110 and 90
                // metres the same way.
                float scale = WorldScale.ToVoxels(100);
                // The funnel starts 50 voxels from the player at the origin, with a ten-minute
                // life to match the run.
                TornadoState fixture = TornadoState.TouchDown(new Vector2(50, 0), 100, heading: 0, life: 600,
                    weather.TornadoSpinRadiansPerSecond);

                float maxOffset = 0;
                for (float elapsed = 0; elapsed < 600; elapsed += 1 / 60f)
                {
                    TornadoMotion.Step(ref fixture, 1 / 60f, noDrag,
                        (x, z) => false, (x, z) => 100, leashVoxels: scale, rng, weather);
                    // The player stands at the origin, so the funnel's distance from the player is
                    // the length of its ground position.
                    float offset = fixture.Ground.Length();
                    maxOffset = MathF.Max(maxOffset, offset);
                    if (offset > WorldScale.ToVoxels(110))
                    {
                        // The message halves voxels to report metres.
                        Console.WriteLine($"    at {elapsed:0.0} s the funnel was {offset * 0.5f:0} m from " +
                            $"the player on a 100 m leash");
                        return false;
                    }
                }

                // A funnel that never passed 90 m never put the leash to work, so the check fails
                // instead of passing.
                if (maxOffset < WorldScale.ToVoxels(90))
                {
                    Console.WriteLine($"    the funnel never wandered past 90 m (it peaked at " +
                        $"{maxOffset * 0.5f:0} m), so the leash went untested");
                    return false;
                }
                return true;
            }
            finally
            {
                // This runs even if a step throws, so the seek-free config never outlives the
                // check.
                WeatherTuning.Swap(restore);
            }
        }

        /// <summary>The funnel's rings stand from the ground to the top of the world and never narrow going
        /// up: a stalk under 4 m wide at the foot, opening past 40 m at the crown.</summary>
        internal bool FunnelWidensUpward()
        {
            // Rings are built for ground height 100 with a null cfg, then listed so that the
            // first, the last and neighbouring rings can be indexed.
            List<TornadoRing> rings = TornadoShape.Rings(100, cfg: null).ToList();
            // There must be at least two rings to compare, and the first must sit exactly on the
            // ground at 100.
            if (rings.Count < 2 || rings[0].Y != 100)
            {
                Console.WriteLine($"    the first ring sits at {(rings.Count > 0 ? rings[0].Y : float.NaN)}, not on the ground at 100");
                return false;
            }
            // The last ring must reach the top of the world at 512 or higher.
            if (rings[^1].Y < 512)
            {
                Console.WriteLine($"    the last ring sits at {rings[^1].Y}, under the top of the world at 512");
                return false;
            }

            // Each ring is compared with the one below it; equal radii pass, and only a narrower
            // ring fails.
            for (int tier = 1; tier < rings.Count; tier++)
                if (rings[tier].RadiusVoxels < rings[tier - 1].RadiusVoxels)
                {
                    Console.WriteLine($"    the wall narrows from {rings[tier - 1].RadiusVoxels:0.0} " +
                        $"to {rings[tier].RadiusVoxels:0.0} voxels at y = {rings[tier].Y}");
                    return false;
                }

            // Radii are halved to metres, as in the other checks. The foot must be at most 4 m and
            // the crown at least 40 m.
            float name = rings[0].RadiusVoxels * 0.5f;
            float crownName = rings[^1].RadiusVoxels * 0.5f;
            if (name > 4f || crownName < 40f)
            {
                Console.WriteLine($"    the funnel is {name:0.0} m wide at the foot and {crownName:0.0} m at " +
                    $"the crown; a stalk under 4 m opening past 40 m was expected");
                return false;
            }
            return true;
        }

        /// <summary>A torn-up block orbits within the funnel's wall while it rises, is flung and begins to fade
        /// within ten seconds, and both orbits and is flung with the funnel's own sense of turning, whichever
        /// way that is.</summary>
        internal bool DebrisOrbitsWithTheFunnel()
        {
            WeatherConfig weather = WeatherTuning.Current;
            // The spin comes from the current tuning, and the block is torn with that same value,
            // so it orbits with the funnel.
            float funnel = weather.TornadoSpinRadiansPerSecond;
            // A stone block is torn at angle 0, 4 voxels up, over ground at 100, and set to rise
            // for 8 seconds.
            DebrisCube block = Debris.Torn(BlockType.Stone, angle: 0, height: 4, groundY: 100,
                riseSeconds: 8, spin: funnel, weather);
            // risen holds the last height seen; each orbiting step must beat it.
            float risen = block.Height;

            // flungAt stays -1 until the first step that finds the block flung, then holds that
            // elapsed time.
            float flungAt = -1;
            for (float elapsed = 0; elapsed < 10; elapsed += 1 / 60f)
            {
                Debris.Step(ref block, 1 / 60f, 100, weather);
                if (block.Flung)
                {
                    if (flungAt < 0) { flungAt = elapsed; }
                    // Once the block is flung, the orbit and rise rules no longer apply, so those
                    // steps are skipped.
                    continue;
                }

                // The wall's radius is taken at the block's own altitude, ground 100 plus its
                // height, so the ratio compares like with like.
                float wall = TornadoShape.RadiusAt(100 + block.Height, 100, weather);
                float side = block.Radius / wall;
                // The block must stay between 0.8 and 1.6 times the wall's radius at its height.
                if (side is < 0.8f or > 1.6f)
                {
                    Console.WriteLine($"    at {elapsed:0.0} s the block orbits {block.Radius:0.0} voxels " +
                        $"out where the wall is {wall:0.0}: {side:0.00} of the wall");
                    return false;
                }
                if (block.Height <= risen)
                {
                    Console.WriteLine($"    at {elapsed:0.0} s the block stopped rising at {block.Height:0.0} voxels");
                    return false;
                }
                risen = block.Height;
            }
            // Ten seconds outlast the 8-second rise, so by then the block must have been flung and
            // its Fade must be above zero.
            if (flungAt < 0 || block.Fade <= 0)
            {
                Console.WriteLine($"    after ten seconds the block was " +
                    $"{(flungAt < 0 ? "never flung" : "flung but has not begun to fade")}");
                return false;
            }

            //  the orbit takes the funnel's own sense of turning, whichever way it turns
            foreach (float funnelSpin in new[] { funnel, -funnel })
            {
                // A fresh block is torn for each sense of turning: the tuned spin and its
                // negation.
                DebrisCube probe = Debris.Torn(BlockType.Stone, 0, 4, 100, 8, funnelSpin, weather);
                Debris.Step(ref probe, 1 / 60f, 100, weather);
                // From angle 0, one step of 1/60 s must move the block by spin/60 radians, with
                // the spin's sign, within 1e-4.
                if (MathF.Sign(probe.Angle) != MathF.Sign(funnelSpin) ||
                    MathF.Abs(probe.Angle - (funnelSpin * (1 / 60f))) > 1e-4f)
                {
                    Console.WriteLine($"    a funnel turning at {funnelSpin:0.00} rad/s moved its block to " +
                        $"{probe.Angle:0.0000} rad in one frame; {(funnelSpin * (1 / 60f)):0.0000} was due");
                    return false;
                }

                //  and once flung, it leaves travelling *along* that orbit
                probe.Age = probe.RiseSeconds;
                Debris.Step(ref probe, 1 / 60f, 100, weather);

                // tangent is the unit vector at the block's angle. alongTurn turns it a quarter
                // turn anticlockwise and multiplies by the spin's sign, giving the direction the
                // orbit moves.
                Vector2 tangent = new Vector2(MathF.Cos(probe.Angle), MathF.Sin(probe.Angle));
                Vector2 alongTurn = new Vector2(-tangent.Y, tangent.X) * MathF.Sign(funnelSpin);
                // The block's horizontal velocity, x and z, is projected onto that direction. The
                // block must be flung and moving with the turn, strictly positive.
                float along = Vector2.Dot(new Vector2(probe.Velocity.X, probe.Velocity.Z), alongTurn);
                if (!probe.Flung || along <= 0)
                {
                    Console.WriteLine($"    the flung block left at {along:0.0} voxels a second along a funnel " +
                        $"turning at {funnelSpin:0.00} rad/s: it was thrown against the spin");
                    return false;
                }
            }
            return true;
        }
    }
}
