/*
 * Runs a console self-test of the game's fullscreen switching, window placement, interface
 * scaling, and the audio.json and graphics.json saves, and returns how many checks failed. Each
 * check is a lambda handed to Check. Check turns a thrown exception into a failure, prints pass or
 * FAIL, and adds one to the count for each failure. Settings checks write into a fresh temporary
 * folder and then call Cleanup to reload GraphicsTuning from the game's content root, because
 * GraphicsTuning.Current and AudioTuning.Current are shared state that the checks change. Window
 * checks drive WindowMode and FullscreenSwitch against StandInWindow, a fake window over the fixed
 * Main, Second and Below displays, and against StandInSurroundings, which records each settings
 * write and each mouse recapture.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Silk.NET.Maths;
using Silk.NET.Windowing;

namespace Belnozo.Core;

/// <summary>
/// Self-checks for fullscreen, window placement and the settings files they
/// are remembered in: a slider that has to land where it is clicked, and a
/// graphics.json that has to keep every dial the player did not touch.
/// </summary>
public static class FullscreenSelfTest
{
    /// <summary>Returns the number of checks that failed.</summary>
    public static int Run()
    {
        // Each Check returns 0 on a pass and 1 on a failure, so the running sum is the number of
        // failed checks. Every check runs even when an earlier one has failed.
        int failed = 0;
        // The track starts at x 100 and is 400 pixels long. A click at 204 sits 104 pixels along,
        // which is 0.26 of the track, and is expected to read 0.25, the nearest twentieth. A click
        // at 392 is 0.73 and is expected to read 0.75. Clicks at -100 and 700 lie outside the
        // track and are expected to clamp to 0 and 1.
        failed += Check("the music slider lands where it is clicked, and remembering it leaves every other dial alone", () =>
        {
            // A click along a 400 pixel track lands on a twentieth of the volume.
            foreach (var (click, expected) in new[]
            {
                (100f, 0f), (500f, 1f), (300f, 0.5f), (-100f, 0f), (700f, 1f),
                (204f, 0.25f), (392f, 0.75f),
            })
            {
                // As called here, the arguments are the click's x, the track's left edge at 100
                // and the 400 pixel length. The printed distance along the track subtracts that
                // same 100.
                float value = SettingsPage.VolumeAt(click, 100f, 400f);
                // A tolerance of 0.001 absorbs float rounding, since values such as 0.75 and 0.25
                // are compared after a division and a snap.
                if (MathF.Abs(value - expected) > 0.001f)
                {
                    Console.WriteLine($"    a click {click - 100f:0} along a " +
                        $"400 track reads {value:0.###}, not {expected:0.##}");
                    return false;
                }
            }
            // Sweeps every whole pixel from the left edge to the right edge, inclusive, which is
            // 401 clicks. A value counts as a twentieth when the value times 20 lies within 0.0001
            // of a whole number. So 0.35 passes, because it gives 7.0, and 0.36 fails, because it
            // gives 7.2.
            for (int i = 0; i <= 400; i++)
            {
                float value = SettingsPage.VolumeAt(100f + i, 100f, 400f);
                if (MathF.Abs(value * 20f - MathF.Round(value * 20f)) > 0.0001f)
                {
                    Console.WriteLine($"    a click {i} along gives {value:0.####}, " +
                        "which is not a twentieth");
                    return false;
                }
            }
            // And the value keeps them: the slider writes only its own number.
            string folder = Path.Combine(Path.GetTempPath(),
                "belnozo_music_" + Guid.NewGuid());
            // The folder name carries a fresh Guid so that repeated runs never read a file left by
            // another run.
            Directory.CreateDirectory(folder);
            try
            {
                // The hand-written file gives all five volumes distinct values. If any of the four
                // dials the slider should not touch comes back at its default or at the new music
                // value, the check catches it.
                File.WriteAllText(Path.Combine(folder, "audio.json"),
                    "{\n  \"masterVolume\": 0.75,\n  \"musicVolume\": 0.2,\n" +
                    "  \"sfxVolume\": 0.33,\n  \"footstepVolume\": 0.11,\n" +
                    "  \"uiVolume\": 0.44\n}");
                // Swap installs a fresh config and returns the one that was in use. The finally
                // block puts that config back, so the running game's audio settings survive the
                // check even when the save or load throws.
                var before = AudioTuning.Swap(new AudioConfig());
                AudioConfig saved;
                try
                {
                    // Saves only the music volume, then loads the folder, so AudioTuning.Current
                    // shows what actually reached the disk rather than what the save held in
                    // memory.
                    AudioTuning.SaveMusicVolume(folder, 0.85f);
                    AudioTuning.Load(folder);
                }
                finally
                {
                    // Current is captured before the swap back, because after that Swap it holds
                    // the game's own config again.
                    saved = AudioTuning.Current;
                    AudioTuning.Swap(before);
                }
                // The new value 0.85 must come back within 0.001 after the reload.
                if (MathF.Abs(saved.MusicVolume - 0.85f) > 0.001f)
                {
                    Console.WriteLine($"    the volume came back as {saved.MusicVolume:0.##} rather than 0.85");
                    return false;
                }
                if (MathF.Abs(saved.MasterVolume - 0.75f) > 0.001f
                    || MathF.Abs(saved.SfxVolume - 0.33f) > 0.001f
                    || MathF.Abs(saved.FootstepVolume - 0.11f) > 0.001f
                    || MathF.Abs(saved.UiVolume - 0.44f) > 0.001f)
                {
                    Console.WriteLine("    the other dials came back master " +
                        $"{saved.MasterVolume:0.##}, sfx {saved.SfxVolume:0.##}, " +
                        $"steps {saved.FootstepVolume:0.##}, ui {saved.UiVolume:0.##} " +
                        "- the slider wrote over the Gamemaker's file");
                    return false;
                }
                // WritingFileIn names the file the save writes before moving it into place. If
                // that file still exists afterwards, the save left its staging document behind.
                if (File.Exists(AudioTuning.WritingFileIn(folder)))
                {
                    Console.WriteLine("    the half-written file was left lying beside audio.json");
                    return false;
                }
                Console.WriteLine("    clicks land on twentieths, and 0.85 " +
                    "saved over a hand-written file kept master 0.75, sfx 0.33, " +
                    "steps 0.11 and ui 0.44");
                return true;
            }
            finally
            {
                // A failed delete is swallowed so that a temporary file still held open cannot
                // turn a passing check into a failure.
                try { Directory.Delete(folder, recursive: true); } catch { }
            }
        });
        // Does a round trip through the disk. It loads defaults, saves fullscreen on, reloads and
        // expects on, then does the same for off. A save that could only ever write true, or only
        // false, fails one half.
        failed += Check("the fullscreen setting a player chooses is still set the next time the game launches", () =>
        {
            string folder = ScratchFolder();
            try
            {
                // Loading first makes the folder match a normal launch, where graphics.json
                // already exists before fullscreen is saved into it.
                GraphicsTuning.Load(folder);
                GraphicsTuning.SaveFullscreen(folder, true);
                GraphicsTuning.Load(folder);
                if (!GraphicsTuning.Current.Fullscreen)
                {
                    Console.WriteLine("    turned fullscreen on, and the next " +
                        "launch came up windowed");
                    return false;
                }
                GraphicsTuning.SaveFullscreen(folder, false);
                GraphicsTuning.Load(folder);
                if (GraphicsTuning.Current.Fullscreen)
                {
                    Console.WriteLine("    turned fullscreen off, and the next " +
                        "launch came up fullscreen");
                    return false;
                }
                return true;
            }
            finally
            {
                Cleanup(folder);
            }
        });
        failed += Check("a graphics.json that has never heard of fullscreen leaves the game windowed", () =>
        {
            // The code's own default has to be windowed first. Otherwise a file missing the key
            // could pass merely by falling back to that default, and the check would prove
            // nothing.
            if (new GraphicsConfig().Fullscreen)
            {
                Console.WriteLine("    the code's own default is fullscreen");
                return false;
            }
            string folder = ScratchFolder();
            try
            {
                // Serialises a default config through the same camelCase options, then strips the
                // fullscreen key. Every other key in the file stays valid, and only that one is
                // absent. If Remove returns false, the key is stored under some other name on
                // disk.
                var json = JsonSerializer.SerializeToNode(
                    new GraphicsConfig(), JsonOptions)!.AsObject();
                if (!json.Remove("fullscreen"))
                {
                    Console.WriteLine("    graphics.json has no fullscreen key to take out of it");
                    return false;
                }
                File.WriteAllText(Path.Combine(folder, "graphics.json"),
                    json.ToJsonString(JsonOptions));
                // Load has to fill the missing key from the default rather than treat the file as
                // broken or read the key as on.
                GraphicsTuning.Load(folder);
                if (GraphicsTuning.Current.Fullscreen)
                {
                    Console.WriteLine("    a file with no fullscreen key loaded as fullscreen");
                    return false;
                }
                return true;
            }
            finally
            {
                Cleanup(folder);
            }
        });
        failed += Check("a first launch writes a graphics.json for the Gamemaker to edit", () =>
        {
            string folder = ScratchFolder();
            try
            {
                // Loading from an empty folder is expected to create graphics.json, and the next
                // steps expect a fullscreen key in it, so the file a first launch writes is
                // complete enough to edit.
                GraphicsTuning.Load(folder);
                string path = Path.Combine(folder, "graphics.json");
                if (!File.Exists(path))
                {
                    Console.WriteLine("    a first launch left the content folder " +
                        "with no graphics.json in it");
                    return false;
                }
                // The file is parsed as raw JSON rather than through GraphicsConfig, so the check
                // sees the keys that are actually present rather than defaults filled in by a
                // deserialiser.
                var json = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
                if (!json.ContainsKey("fullscreen"))
                {
                    Console.WriteLine("    the file a first launch wrote has no " +
                        "fullscreen key in it, only " + json.Count + " other(s)");
                    return false;
                }
                return true;
            }
            finally
            {
                Cleanup(folder);
            }
        });
        failed += Check("a graphics.json somebody has broken does not stop the game, it comes up on the defaults", () =>
        {
            string folder = ScratchFolder();
            try
            {
                // The text is cut off partway through a key, so the file is not valid JSON.
                File.WriteAllText(Path.Combine(folder, "graphics.json"),
                    "{ \"exposure\": 1.3, \"fullscr");
                // Current is first set far from the defaults, with exposure 9 and fullscreen on. A
                // Load that kept the previous config after a parse error would then show up as a
                // failure instead of passing by accident.
                GraphicsTuning.Swap(new GraphicsConfig
                {
                    Exposure = 9f,
                    Fullscreen = true,
                });
                GraphicsTuning.Load(folder);
                // Both the windowed state and the default exposure are expected, with a tolerance
                // of 0.0001, which shows the whole config was reset and not only one field.
                if (GraphicsTuning.Current.Fullscreen
                    || MathF.Abs(GraphicsTuning.Current.Exposure - new GraphicsConfig().Exposure) > 1e-4f)
                {
                    Console.WriteLine("    a half-written graphics.json loaded as " +
                        "fullscreen " + GraphicsTuning.Current.Fullscreen +
                        " with exposure " + GraphicsTuning.Current.Exposure);
                    return false;
                }
                return true;
            }
            finally
            {
                Cleanup(folder);
            }
        });
        failed += Check("remembering fullscreen leaves every other dial in graphics.json exactly as the Gamemaker wrote it", () =>
        {
            string folder = ScratchFolder();
            try
            {
                // The file as the Gamemaker left it, with dials moved away
                // from the defaults.
                var written = new GraphicsConfig
                {
                    Exposure = 1.37f,
                    ShadowResolution = 4096,
                    VolumetricFogEnabled = false,
                    DepthOfFieldEnabled = false,
                };
                // Four dials differ from the defaults. Fog and depth of field are off on disk and
                // on in the live config below, so a save that wrote the whole config would visibly
                // flip them.
                File.WriteAllText(Path.Combine(folder, "graphics.json"),
                    JsonSerializer.Serialize(written, JsonOptions));

                // The live config is not the file: a whole-file save would
                // write these over the Gamemaker's dials.
                GraphicsTuning.Current.VolumetricFogEnabled = true;
                // Exposure 9 and ProbeTimers true make the live config differ from the file in
                // ways the checks below can measure.
                GraphicsTuning.Current.DepthOfFieldEnabled = true;
                GraphicsTuning.Current.Exposure = 9f;
                GraphicsTuning.Current.ProbeTimers = true;
                // SaveFullscreen is expected to change only the fullscreen key of the file already
                // on disk.
                GraphicsTuning.SaveFullscreen(folder, fullscreen: true);

                // probeTimers is left out of the file.
                if (File.ReadAllText(Path.Combine(folder, "graphics.json"))
                    .Contains(nameof(GraphicsConfig.ProbeTimers),
                        StringComparison.OrdinalIgnoreCase))
                {
                    Console.WriteLine("    remembering fullscreen wrote the probe's " +
                        "timers into graphics.json");
                    return false;
                }

                // Reloading puts the file's values into Current, which is kept as after before a
                // temporary config is swapped in.
                GraphicsTuning.Load(folder);
                var after = GraphicsTuning.Current;
                // A config with ProbeTimers set is swapped in only so it can be serialised. The
                // running config goes back in straight away, so the later comparisons and Cleanup
                // do not see it.
                var runningConfig = GraphicsTuning.Swap(new GraphicsConfig { ProbeTimers = true });

                // Nor does the live config carry it when serialised whole.
                string wrote = JsonSerializer.Serialize(GraphicsTuning.Current, JsonOptions);
                GraphicsTuning.Swap(runningConfig);
                // The match ignores case, so the key is caught whatever naming policy writes it.
                if (wrote.Contains(nameof(GraphicsConfig.ProbeTimers),
                    StringComparison.OrdinalIgnoreCase))
                {
                    Console.WriteLine("    the live config serialises probeTimers, " +
                        "so any whole-file write would carry it");
                    return false;
                }

                // Exposure 1.37 must survive within 0.0001, even though the live config held 9
                // when fullscreen was saved.
                if (MathF.Abs(after.Exposure - written.Exposure) > 1e-4f)
                {
                    Console.WriteLine($"    exposure was {written.Exposure} on disk and " +
                        $"came back {after.Exposure}");
                    return false;
                }
                if (after.ShadowResolution != written.ShadowResolution)
                {
                    Console.WriteLine($"    shadow resolution was " +
                        $"{written.ShadowResolution} on disk and came back " +
                        $"{after.ShadowResolution}");
                    return false;
                }
                // Both were false in the file. If either reads true, the live config's true was
                // written over the file's value.
                if (after.VolumetricFogEnabled || after.DepthOfFieldEnabled)
                {
                    Console.WriteLine("    the file's fog and depth of field were " +
                        "overwritten by the live config");
                    return false;
                }
                // Fullscreen is the one value the save was asked to change, so it alone should
                // differ from the file as written.
                if (!after.Fullscreen)
                {
                    Console.WriteLine("    the one setting that was meant to be " +
                        "written did not survive");
                    return false;
                }
                return true;
            }
            finally
            {
                Cleanup(folder);
            }
        });
        failed += Check("remembering fullscreen replaces graphics.json whole rather than writing into it", () =>
        {
            string folder = ScratchFolder();
            string target = Path.Combine(folder, "graphics.json");
            try
            {
                var written = new GraphicsConfig
                {
                    Exposure = 1.37f,
                    ShadowResolution = 4096,
                };
                // Only exposure and shadow resolution move off the defaults. They are the sample
                // used below to show that the file's contents came through the save.
                File.WriteAllText(target, JsonSerializer.Serialize(written, JsonOptions));

                // While something reads graphics.json, the save must not open
                // it for writing, and the document must still come through.
                using (new FileStream(target,
                    FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
                {
                    // The open handle allows other readers and deletion but refuses writers. A
                    // save that opens graphics.json for writing fails here, while one that writes
                    // a separate file and swaps it into place can still succeed.
                    GraphicsTuning.SaveFullscreen(folder, fullscreen: true);
                }

                // The reload happens after the reading handle is disposed, so it reads whatever
                // now sits at graphics.json.
                GraphicsTuning.Load(folder);
                if (!GraphicsTuning.Current.Fullscreen)
                {
                    Console.WriteLine("    something had graphics.json open for " +
                        "reading and the setting was written into it, or lost");
                    return false;
                }
                if (MathF.Abs(GraphicsTuning.Current.Exposure - written.Exposure) > 1e-4f
                    || GraphicsTuning.Current.ShadowResolution != written.ShadowResolution)
                {
                    Console.WriteLine($"    the Gamemaker's dials came back as exposure " +
                        $"{GraphicsTuning.Current.Exposure} and shadows " +
                        $"{GraphicsTuning.Current.ShadowResolution}");
                    return false;
                }

                // The document is built beside the file and moved into place,
                // so nothing is left behind once it is.
                var left = Directory.GetFiles(folder);
                // Only graphics.json itself should remain. A second entry would be the staging
                // document left behind.
                if (left.Length != 1)
                {
                    Console.WriteLine($"    the save left {left.Length} files in the " +
                        "content folder: " +
                        string.Join(", ", left.Select(Path.GetFileName)));
                    return false;
                }
                return true;
            }
            finally
            {
                Cleanup(folder);
            }
        });
        failed += Check("remembering fullscreen with no graphics.json there at all writes one", () =>
        {
            string folder = ScratchFolder();
            try
            {
                // The folder is empty and nothing has been loaded first, so SaveFullscreen has to
                // create the file from scratch.
                GraphicsTuning.SaveFullscreen(folder, fullscreen: true);
                string target = Path.Combine(folder, "graphics.json");
                if (!File.Exists(target))
                {
                    Console.WriteLine("    the setting was remembered into a folder " +
                        "with no graphics.json and the folder came out holding " +
                        Directory.GetFiles(folder).Length + " file(s)");
                    return false;
                }
                GraphicsTuning.Load(folder);
                if (!GraphicsTuning.Current.Fullscreen)
                {
                    Console.WriteLine("    a graphics.json written where there was " +
                        "none came back windowed");
                    return false;
                }
                // Every value other than fullscreen is expected to be the default, and exposure is
                // checked as the sample.
                if (MathF.Abs(GraphicsTuning.Current.Exposure - new GraphicsConfig().Exposure) > 1e-4f)
                {
                    Console.WriteLine("    the file written where there was none came " +
                        "back with exposure " + GraphicsTuning.Current.Exposure +
                        " rather than the default " +
                        new GraphicsConfig().Exposure);
                    return false;
                }
                return true;
            }
            finally
            {
                Cleanup(folder);
            }
        });
        failed += Check("a save that cannot get at graphics.json leaves nothing lying beside it", () =>
        {
            string folder = ScratchFolder();
            string target = Path.Combine(folder, "graphics.json");
            try
            {
                // The file starts with fullscreen off, so a save that failed without any effect
                // leaves the disk reading false.
                File.WriteAllText(target, JsonSerializer.Serialize(
                    new GraphicsConfig { Fullscreen = false }, JsonOptions));

                // Opened with FileShare.Read, which refuses every write
                // access while it is open.
                GraphicsTuning.Load(folder);
                // FileShare.Read without Delete also refuses the replace, so this save cannot
                // complete. It is expected to give up without leaving its staging file in the
                // folder.
                using (new FileStream(target,
                    FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    GraphicsTuning.SaveFullscreen(folder, fullscreen: true);
                }

                // The handle is closed by now, so any staging file still present was left by the
                // save, not held open by the test.
                var left = Directory.GetFiles(folder);
                if (left.Length != 1)
                {
                    Console.WriteLine($"    a save that could not get at the file left " +
                        $"{left.Length} file(s) behind: " +
                        string.Join(", ", left.Select(Path.GetFileName)));
                    return false;
                }
                // The setting in memory follows the window even when the file
                // could not be written.
                if (!GraphicsTuning.Current.Fullscreen)
                {
                    Console.WriteLine("    a save that could not get at the file left " +
                        "the setting in memory reading off, over a window that " +
                        "has already gone fullscreen");
                    return false;
                }
                return true;
            }
            finally
            {
                Cleanup(folder);
            }
        });
        failed += Check("the half-written document is written beside graphics.json, not somewhere tidier", () =>
        {
            // The document has to be built beside the file and moved into
            // place, so only once the new contents are whole does anything
            // that opens graphics.json meet them.
            string folder = ScratchFolder();
            string target = Path.Combine(folder, "graphics.json");
            // The staging path comes from GraphicsTuning itself, so the check follows wherever the
            // save actually writes.
            string staging = GraphicsTuning.WritingFileIn(folder);
            try
            {
                // Both sides go through GetFullPath before comparing, so a relative folder and an
                // absolute one that name the same place compare equal.
                if (Path.GetDirectoryName(Path.GetFullPath(staging))
                    != Path.GetFullPath(folder))
                {
                    Console.WriteLine($"    the document is written to {staging}, " +
                        $"which is not in the folder graphics.json is in " +
                        $"({folder}) - File.Replace cannot slide it there");
                    return false;
                }

                // The file starts with fullscreen off, so a save that went round the blocked
                // staging path would show up as fullscreen after the reload.
                File.WriteAllText(target, JsonSerializer.Serialize(
                    new GraphicsConfig { Fullscreen = false }, JsonOptions));

                // A folder standing where the document is written stops the save.
                Directory.CreateDirectory(staging);

                // With a directory occupying the staging path the staging write cannot happen, so
                // the false on disk must survive. Reading fullscreen after the reload means the
                // save reached graphics.json some other way.
                GraphicsTuning.SaveFullscreen(folder, fullscreen: true);
                GraphicsTuning.Load(folder);
                if (GraphicsTuning.Current.Fullscreen)
                {
                    Console.WriteLine("    a folder was left standing in the way of " +
                        Path.GetFileName(staging) + " and the setting was " +
                        "remembered anyway, so the document is not going " +
                        "through that file");
                    return false;
                }
                return true;
            }
            finally
            {
                Cleanup(folder);
            }
        });
        failed += Check("F11 switches fullscreen and no other key does", () =>
        {
            // typing false stands for no text field holding the keyboard.
            if (!WindowMode.TogglesFullscreen(Silk.NET.Input.Key.F11, typing: false))
            {
                Console.WriteLine("    F11 did not switch fullscreen");
                return false;
            }
            // These keys are refused one by one. The failure message calls each of them already
            // bound to another action.
            foreach (var key in new[]
            {
                Silk.NET.Input.Key.Escape, Silk.NET.Input.Key.Tab,
                Silk.NET.Input.Key.G, Silk.NET.Input.Key.E, Silk.NET.Input.Key.M,
                Silk.NET.Input.Key.F1, Silk.NET.Input.Key.F2, Silk.NET.Input.Key.F3,
                Silk.NET.Input.Key.F4, Silk.NET.Input.Key.Number1,
                Silk.NET.Input.Key.Space, Silk.NET.Input.Key.Enter,
            })
            {
                if (WindowMode.TogglesFullscreen(key, typing: false))
                {
                    Console.WriteLine($"    {key} switched fullscreen, and it is already " +
                        "bound to something else");
                    return false;
                }
            }
            return true;
        });
        failed += Check("F11 does nothing while a name is being typed", () =>
        {
            // With a field holding the keyboard, F11 is expected to be passed to the field rather
            // than switch the window.
            if (WindowMode.TogglesFullscreen(Silk.NET.Input.Key.F11, typing: true))
            {
                Console.WriteLine("    F11 switched fullscreen while a field had the keyboard");
                return false;
            }
            return true;
        });
        failed += Check("fullscreen never asks the window library for its own fullscreen, which takes the display away from Windows", () =>
        {
            // The windowed game asks for nothing of the kind over three
            // presses of the key.
            var window = new StandInWindow(new Vector2D<int>(2000, 100), new Vector2D<int>(1280, 720), Main, Second);
            // StandInSurroundings records each settings write and each mouse recapture that the
            // switch makes on this window.
            var surroundings = new StandInSurroundings(window);
            // 1600x900 is the size asked for at launch. A config with nothing remembered falls
            // back to it.
            var switch_ = new FullscreenSwitch(new GraphicsConfig(), new Vector2D<int>(1600, 900));
            // Three presses from windowed end in fullscreen. Every state the window library was
            // asked for is recorded in StatesAsked and checked below.
            switch_.Toggle(window, surroundings);
            switch_.Toggle(window, surroundings);
            switch_.Toggle(window, surroundings);

            // Nor does a game launched straight into fullscreen, then two presses.
            var asked = new FullscreenSwitch(new GraphicsConfig { Fullscreen = true }, new Vector2D<int>(1600, 900));
            // A config left fullscreen must still ask for a Normal window. AtLaunch describes what
            // is requested of the library before Launch is given the real window.
            if (asked.AtLaunch.State == WindowState.Fullscreen)
            {
                Console.WriteLine("    a game left fullscreen asks the window library " +
                    "for its own fullscreen at launch");
                return false;
            }
            var launched = new StandInWindow(new Vector2D<int>(50, 50), asked.AtLaunch.Size, Main, Second);
            var launchSurroundings = new StandInSurroundings(launched);
            asked.Launch(launched);
            asked.Toggle(launched, launchSurroundings);
            asked.Toggle(launched, launchSurroundings);

            // Item1 is the label printed on failure, and Item2 is the list of states that run
            // asked for.
            foreach (var seen in new[] { ("three presses of the key", window.StatesAsked),
                ("a launch straight into fullscreen and two presses", launched.StatesAsked) })
            {
                if (seen.Item2.Contains(WindowState.Fullscreen))
                {
                    Console.WriteLine($"    {seen.Item1} asked the window library for its own fullscreen");
                    return false;
                }
            }
            if (!window.FillsItsDisplay || !launched.FillsItsDisplay)
            {
                Console.WriteLine("    covering the display after three presses: " +
                    $"{window.FillsItsDisplay}, after a fullscreen launch and two " +
                    $"presses: {launched.FillsItsDisplay}");
                return false;
            }
            return true;
        });
        failed += Check("the fullscreen plan is the whole of the display it is handed, reaching past its foot and cut back to it", () =>
        {
            // A display at the origin with the taskbar along its foot, and one to
            // its right.
            var size = new Vector2D<int>(333, 222);
            // Each row holds the plan, the expected origin, the expected oversized size, the clip
            // and a label. The size is the display plus the 0,2 overhang at its foot, so 1920x1080
            // becomes 1920x1082 and the clip cuts it back to 1920x1080.
            var plans = new (WindowMode.WindowPlan Plan, Vector2D<int> At, Vector2D<int> Size, Vector2D<int> Clip, string Why)[]
            {
                (WindowMode.Plan(true, new Vector2D<int>(77, 88), size, Main, new[] { Main, Second }),
                    Vector2D<int>.Zero, new Vector2D<int>(1920, 1082), new Vector2D<int>(1920, 1080),
                    "a 1920x1080 display at 0,0 with the taskbar along its foot"),
                (WindowMode.Plan(true, null, size, Second, new[] { Main, Second }),
                    new Vector2D<int>(1920, 0), new Vector2D<int>(2560, 1442), new Vector2D<int>(2560, 1440),
                    "a 2560x1440 display at 1920,0"),
            };
            // The first plan is handed a position of 77,88 and the second none. In fullscreen both
            // are expected to be placed by the display alone.
            foreach (var (plan, at, size_, clip, why) in plans)
            {
                // Fullscreen is expected to be a Normal state with a hidden border, never the
                // library's own Fullscreen state.
                if (plan.State != WindowState.Normal || plan.Border != WindowBorder.Hidden)
                {
                    Console.WriteLine($"    the plan for {why} was a {plan.State} window with a {plan.Border} border");
                    return false;
                }
                if (plan.Position != at || plan.Size != size_ || plan.Clip != clip)
                {
                    Console.WriteLine($"    the plan for {why} was a {plan.Size} window at " +
                        $"{plan.Position} cut to {Shown(plan.Clip)}, not a {size_} one at " +
                        $"{at} cut to {clip}");
                    return false;
                }
            }
            return true;
        });
        failed += Check("going fullscreen covers the whole of the display the window was on, and the window really is given it", () =>
        {
            // Each case gives the window's start, the display origin it should move to (held in
            // the field named Size), the oversized size and the clip. A window at 2000,100 lies on
            // Second, whose origin is 1920,0, and a window at 200,100 lies on Main.
            var cases = new[]
            {
                (At: new Vector2D<int>(2000, 100), Size: new Vector2D<int>(1920, 0),
                    Overhang: new Vector2D<int>(2560, 1442), Covers: new Vector2D<int>(2560, 1440),
                    Why: "a window on the second display"),
                (At: new Vector2D<int>(200, 100), Size: new Vector2D<int>(0, 0),
                    Overhang: new Vector2D<int>(1920, 1082), Covers: new Vector2D<int>(1920, 1080),
                    Why: "a window on the display with the taskbar"),
            };
            // Deconstruction is positional, so size takes the field named Size, which is the
            // expected origin.
            foreach (var (at, size, overhang, covers, why) in cases)
            {
                var window = new StandInWindow(at, new Vector2D<int>(1280, 720), Main, Second);
                // wasFullscreen false with an empty memory stands for a first switch from windowed. The
                // 1280x720 in the memory matches the window's own size.
                WindowMode.Apply(window, fullscreen: true, wasFullscreen: false,
                    new WindowMode.WindowMemory(null, new Vector2D<int>(1280, 720), null));

                if (window.State != WindowState.Normal || window.Border != WindowBorder.Hidden)
                {
                    Console.WriteLine($"    {why}: asked for fullscreen and got a " +
                        $"{window.State} window with a {window.Border} border");
                    return false;
                }
                // Position, size and clip must all match: for example 1920,0 with 2560x1442 cut to
                // 2560x1440 for the window on Second.
                if (window.Position != size || window.Size != overhang || window.Clip != covers)
                {
                    Console.WriteLine($"    {why}: fullscreen gave it a {window.Size} " +
                        $"window at {window.Position} cut to {Shown(window.Clip)}, not a " +
                        $"{overhang} one at {size} cut to {covers}");
                    return false;
                }
            }
            return true;
        });
        failed += Check("the overhang goes past an edge with no other display beyond it", () =>
        {
            // The window reaches past the foot of its display unless another
            // display lies under it, and then past its right side instead.
            var bottomRight = new WindowMode.Display(
                new Rectangle<int>(1920, 1080, 1920, 1080), new Rectangle<int>(1920, 1080, 1920, 1080));
            // Overhang vectors: 0,2 grows the window two pixels past the display's foot, and 2,0
            // grows it two pixels past the right side.
            Vector2D<int> under = new(0, 2);
            var cluster = new[]
            {
                (new[] { Main }, under, "a display on its own"),
                (new[] { Main, Second }, under, "a display with another to its right"),
                (new[] { Main, Below }, new Vector2D<int>(2, 0), "a display with another underneath it"),
                (new[] { Main, Second, Below }, under, "a display with others to its right and underneath"),
                (new[] { Main, bottomRight }, under, "a display with another off its bottom-right corner"),
            };
            // Each row pairs the displays handed in with the overhang the check expects for Main.
            // A display meeting Main only at its bottom-right corner is expected not to count as
            // lying under it.
            foreach (var (others, expected, why) in cluster)
            {
                // Only Main's bounds and the display list are passed, so the result depends on
                // where the other displays sit, not on any window.
                var got = WindowMode.OverhangFor(Main.Bounds, others);
                if (got != expected)
                {
                    Console.WriteLine($"    {why}: the overhang went {got}, not {expected}");
                    return false;
                }
            }
            return true;
        });
        failed += Check("a maximised window is let out of maximised before it is made to cover the display", () =>
        {
            var window = new StandInWindow(new Vector2D<int>(200, 100), new Vector2D<int>(1280, 720), Main, Second);
            window.State = WindowState.Maximized;
            WindowMode.Apply(window, fullscreen: true, wasFullscreen: false,
                new WindowMode.WindowMemory(null, new Vector2D<int>(1280, 720), null));

            // The window must end Normal and cover Main's full bounds, not the 1032-high work area
            // it was maximised to.
            if (window.State != WindowState.Normal || !window.FillsItsDisplay)
            {
                Console.WriteLine($"    a maximised window asked for fullscreen came out " +
                    $"{window.State}, a {window.Size} window at {window.Position} cut to " +
                    $"{Shown(window.Clip)}");
                return false;
            }
            return true;
        });
        failed += Check("leaving fullscreen puts the window back exactly where the player had it, frame on and nothing cut away", () =>
        {
            var at = new Vector2D<int>(2000, 100);
            var size = new Vector2D<int>(1280, 720);
            var window = new StandInWindow(at, size, Main, Second);
            // Apply returns the memory to hand back when leaving fullscreen. Passing that memory
            // to the second Apply is what lets the window return to 2000,100 at 1280x720.
            var remember = WindowMode.Apply(window, fullscreen: true, wasFullscreen: false,
                new WindowMode.WindowMemory(null, size, null));

            WindowMode.Apply(window, fullscreen: false, wasFullscreen: true, remember);

            // Leaving fullscreen is expected to restore a resizable border, and the next check
            // expects the clip cleared to null.
            if (window.State != WindowState.Normal || window.Border != WindowBorder.Resizable)
            {
                Console.WriteLine($"    came back as {window.State} with a {window.Border} border");
                return false;
            }
            if (window.Clip is not null)
            {
                Console.WriteLine($"    came back still cut to {window.Clip}");
                return false;
            }
            if (window.Position != at || window.Size != size)
            {
                Console.WriteLine($"    left a {size} window at {at} and came back to " +
                    $"{window.Size} at {window.Position}");
                return false;
            }
            return true;
        });
        failed += Check("leaving fullscreen goes back to the display the window was measured on, even after the fullscreen window was carried to another", () =>
        {
            var at = new Vector2D<int>(2000, 100);
            var size = new Vector2D<int>(1280, 720);
            var window = new StandInWindow(at, size, Main, Second);
            var remember = WindowMode.Apply(window, fullscreen: true, wasFullscreen: false,
                new WindowMode.WindowMemory(null, size, null));
            // Moves the fullscreen window from Second's origin, 1920,0, to Main's origin, 0,0,
            // keeping its zero offset, as if it had been dragged to the other monitor while
            // covering it.
            window.CarryTo(Main);

            WindowMode.Apply(window, fullscreen: false, wasFullscreen: true, remember);

            // The window must come back to 2000,100 on Second, because that is where it was
            // measured before fullscreen, not to Main where it now sits.
            if (window.Position != at || window.Size != size)
            {
                Console.WriteLine($"    a window left at {at} on the display at " +
                    $"{Second.Bounds.Origin}, carried to the display at {Main.Bounds.Origin} " +
                    $"while fullscreen, came back to {window.Size} at {window.Position}");
                return false;
            }
            return true;
        });
        failed += Check("leaving fullscreen cuts the window down onto the display it lands on, clear of the taskbar, and it is the WINDOW that is cut", () =>
        {
            // In the first case, a 2560x1440 window with its corner on Main reaches past Main's
            // 1920 width and must shrink into Main's 1920x1032 work area. In the second case,
            // 4000,1300 plus 1280x720 ends at 5280,2020, past Second's far corner at 4480,1440.
            var cases = new[]
            {
                (At: new Vector2D<int>(100, 50), Size: new Vector2D<int>(2560, 1440),
                    On: Main, Why: "a window dragged wider than the screen its corner stands on"),
                (At: new Vector2D<int>(4000, 1300), Size: new Vector2D<int>(1280, 720),
                    On: Second, Why: "a window down in the bottom right corner of the second screen"),
            };
            foreach (var (at, size, on, why) in cases)
            {
                var window = new StandInWindow(at, size, Main, Second);
                var remember = WindowMode.Apply(window, fullscreen: true, wasFullscreen: false,
                    new WindowMode.WindowMemory(null, size, null));
                WindowMode.Apply(window, fullscreen: false, wasFullscreen: true, remember);
                // Inside reads the window's own Position and Size, so a clip alone, with an
                // oversized window behind it, cannot pass.
                if (!Inside(window, on.WorkArea))
                {
                    Console.WriteLine($"    {why}: left a {size} window at {at} and came " +
                        $"back to {window.Size} at {window.Position}, which does not " +
                        $"fit inside the {on.WorkArea.Size} work area at {on.WorkArea.Origin}");
                    return false;
                }
            }
            return true;
        });
        failed += Check("the size the player dragged the window to is the size they come back to", () =>
        {
            // The window's own size wins over a different one in the memory
            // handed in.
            var size = new Vector2D<int>(1280, 720);
            var remembered = new Vector2D<int>(1600, 900);
            // Main is the only display. The memory says 1600x900, but the window measures 1280x720
            // when fullscreen is entered, and the window's own measurement is expected to win.
            var window = new StandInWindow(new Vector2D<int>(200, 100), size, Main);
            var remember = WindowMode.Apply(window, fullscreen: true, wasFullscreen: false,
                new WindowMode.WindowMemory(null, remembered, null));
            WindowMode.Apply(window, fullscreen: false, wasFullscreen: true, remember);

            if (window.Size != size)
            {
                Console.WriteLine($"    the player dragged the window to {size}, went " +
                    $"fullscreen, and came back to {window.Size}");
                return false;
            }
            return true;
        });
        failed += Check("a window whose display was unplugged while it was fullscreen comes back onto a screen that is still there", () =>
        {
            // The remembered position belonged to a monitor that is gone, so
            // the window has to come back inside the work area of one that is left.
            var bigger = new Vector2D<int>(2600, 400);
            var size = new Vector2D<int>(1280, 720);
            var window = new StandInWindow(bigger, size, Main, Second);
            var remember = WindowMode.Apply(window, fullscreen: true, wasFullscreen: false,
                new WindowMode.WindowMemory(null, size, null));
            // The display is removed only after fullscreen was entered, so the memory still holds
            // a position on a display that is gone.
            window.Unplug(Second);

            WindowMode.Apply(window, fullscreen: false, wasFullscreen: true, remember);

            // The whole window must land inside Main's 1920x1032 work area, clear of the taskbar
            // as well as the edges.
            if (!Inside(window, Main.WorkArea))
            {
                Console.WriteLine($"    the {Second.Bounds.Size} display at {Second.Bounds.Origin} " +
                    $"was unplugged, and a {window.Size} window came back to " +
                    $"{window.Position} - off the {Main.WorkArea.Size} work area of " +
                    "the screen that is left");
                return false;
            }
            return true;
        });
        failed += Check("asking for fullscreen when it is already fullscreen does not forget the window the player had", () =>
        {
            var at = new Vector2D<int>(2000, 100);
            var size = new Vector2D<int>(1280, 720);
            var window = new StandInWindow(at, size, Main, Second);
            var remember = WindowMode.Apply(window, fullscreen: true, wasFullscreen: false,
                new WindowMode.WindowMemory(null, size, null));
            // A second fullscreen Apply is made while already fullscreen. The memory it returns
            // replaces the first one and must still describe the 2000,100 window at 1280x720, not
            // the covering frame.
            remember = WindowMode.Apply(window, fullscreen: true, wasFullscreen: true, remember);

            if (!window.FillsItsDisplay)
            {
                Console.WriteLine("    fullscreen was asked for on a game that already had it " +
                    $"and the window came out a {window.Size} window at " +
                    $"{window.Position} cut to {Shown(window.Clip)}");
                return false;
            }

            // The memory from the repeated request is the one handed back, so any loss in it shows
            // here.
            WindowMode.Apply(window, fullscreen: false, wasFullscreen: true, remember);
            if (window.Position != at || window.Size != size)
            {
                Console.WriteLine($"    fullscreen was asked for twice, and a {size} " +
                    $"window at {at} came back as {window.Size} at {window.Position}");
                return false;
            }
            return true;
        });
        failed += Check("pressing the key fills the screen, and pressing it again gives back the window the player had", () =>
        {
            var at = new Vector2D<int>(2000, 100);
            var size = new Vector2D<int>(1280, 720);
            var window = new StandInWindow(at, size, Main, Second);
            var surroundings = new StandInSurroundings(window);
            var switch_ = new FullscreenSwitch(new GraphicsConfig(), new Vector2D<int>(1600, 900));

            // The window is on Second, so the first press should put it at Second's origin,
            // 1920,0, at 2560x1442, clipped to 2560x1440.
            switch_.Toggle(window, surroundings);
            // Fullscreen on the switch is the option the game shows, and it has to follow the
            // press as well as the window.
            if (!switch_.Fullscreen)
            {
                Console.WriteLine("    pressed the key on a windowed game and the option " +
                    "still reads windowed");
                return false;
            }
            if (window.Position != new Vector2D<int>(1920, 0)
                || window.Size != new Vector2D<int>(2560, 1442)
                || window.Clip != new Vector2D<int>(2560, 1440))
            {
                Console.WriteLine($"    pressed the key on a window on the {Second.Bounds.Size} " +
                    $"display at {Second.Bounds.Origin} and got a {window.Size} window at " +
                    $"{window.Position} cut to {Shown(window.Clip)}");
                return false;
            }

            // The second press must undo the first: the option reads windowed, and the frame
            // returns to 2000,100 at 1280x720.
            switch_.Toggle(window, surroundings);
            if (switch_.Fullscreen)
            {
                Console.WriteLine("    pressed the key a second time and the option still reads fullscreen");
                return false;
            }
            if (window.Position != at || window.Size != size)
            {
                Console.WriteLine($"    pressed the key twice on a {size} window at {at} " +
                    $"and got a {window.Size} window at {window.Position}");
                return false;
            }
            return true;
        });
        failed += Check("the setting written down is the state the window has just been put into", () =>
        {
            // One press, one write, and the value is the one being switched TO.
            var window = new StandInWindow(new Vector2D<int>(2000, 100),
                new Vector2D<int>(1280, 720), Main, Second);
            var surroundings = new StandInSurroundings(window);
            var switch_ = new FullscreenSwitch(new GraphicsConfig(), new Vector2D<int>(1600, 900));

            // Two presses from windowed mean one write of true and then one write of false.
            switch_.Toggle(window, surroundings);
            switch_.Toggle(window, surroundings);

            // Each press is expected to write exactly once. Zero writes, or extra writes, fail
            // here.
            if (surroundings.Written.Count != 2)
            {
                Console.WriteLine("    the key was pressed twice and the setting was written " +
                    $"down {surroundings.Written.Count} time(s)");
                return false;
            }
            // The values written are those switched to, so pressing from windowed writes true and
            // then false.
            if (!surroundings.Written[0] || surroundings.Written[1])
            {
                Console.WriteLine("    the key was pressed twice from windowed and what went to " +
                    $"the file was {surroundings.Written[0]} and then " +
                    $"{surroundings.Written[1]}");
                return false;
            }
            // And it is written once the window has been put in that state.
            if (!surroundings.FilledWhenWritten[0] || surroundings.FilledWhenWritten[1])
            {
                Console.WriteLine("    the setting was written down while the window covering " +
                    $"its display was {surroundings.FilledWhenWritten[0]}, and then " +
                    $"{surroundings.FilledWhenWritten[1]}");
                return false;
            }
            return true;
        });
        failed += Check("the mouse is taken hold of again AFTER the window has changed, every time", () =>
        {
            var window = new StandInWindow(new Vector2D<int>(2000, 100),
                new Vector2D<int>(1280, 720), Main, Second);
            var surroundings = new StandInSurroundings(window);
            var switch_ = new FullscreenSwitch(new GraphicsConfig(), new Vector2D<int>(1600, 900));
            switch_.Toggle(window, surroundings);
            switch_.Toggle(window, surroundings);

            // TimesTheMouseWasTakenBack is the length of FilledWhenTakenBack, so each
            // ReassertMouseCapture call counts once.
            if (surroundings.TimesTheMouseWasTakenBack != 2)
            {
                Console.WriteLine("    the key was pressed twice and the mouse was taken hold " +
                    $"of again {surroundings.TimesTheMouseWasTakenBack} time(s)");
                return false;
            }
            // Recapture is expected after each change: while covering after the first press, and
            // while not covering after the second.
            if (!surroundings.FilledWhenTakenBack[0] || surroundings.FilledWhenTakenBack[1])
            {
                Console.WriteLine("    the mouse was taken hold of again while the window covering " +
                    $"its display was {surroundings.FilledWhenTakenBack[0]}, and then " +
                    $"{surroundings.FilledWhenTakenBack[1]}");
                return false;
            }
            return true;
        });
        failed += Check("a game left fullscreen comes up covering ITS DISPLAY, not as a small frameless window - and never in the library's fullscreen", () =>
        {
            var asked = new Vector2D<int>(1600, 900);
            // A config saved fullscreen is expected to read fullscreen at once, but to ask the
            // library only for a Normal window.
            var left = new FullscreenSwitch(new GraphicsConfig { Fullscreen = true }, asked);
            if (!left.Fullscreen || left.AtLaunch.State != WindowState.Normal)
            {
                Console.WriteLine($"    a game left fullscreen asked the library for a " +
                    $"{left.AtLaunch.State} window, and reads back as fullscreen: {left.Fullscreen}");
                return false;
            }

            var window = new StandInWindow(new Vector2D<int>(50, 50), left.AtLaunch.Size, Main, Second);
            left.Launch(window);
            if (!window.FillsItsDisplay || window.StatesAsked.Contains(WindowState.Fullscreen))
            {
                Console.WriteLine($"    a game left fullscreen launched into a {window.State} " +
                    $"{window.Border} window, {window.Size} at {window.Position} cut to " +
                    $"{Shown(window.Clip)}, not covering the {Main.Bounds.Size} display " +
                    $"(asked for: {string.Join(", ", window.StatesAsked)})");
                return false;
            }

            // A game that was never closed fullscreen opens as an ordinary
            // resizable window of the size asked for.
            var fresh = new FullscreenSwitch(new GraphicsConfig { Fullscreen = false }, asked);
            // A windowed config must ask for exactly the launch size with a resizable border. All
            // four conditions are checked together.
            if (fresh.Fullscreen
                || fresh.AtLaunch.State != WindowState.Normal
                || fresh.AtLaunch.Border != WindowBorder.Resizable
                || fresh.AtLaunch.Size != asked)
            {
                Console.WriteLine($"    a game never closed asked for a {fresh.AtLaunch.State} " +
                    $"{fresh.AtLaunch.Border} {fresh.AtLaunch.Size} window, not a resizable " +
                    $"{asked} one");
                return false;
            }
            return true;
        });
        failed += Check("the window a game was closed in is the window it opens in", () =>
        {
            // Where the window was closed - here on the second display - is
            // written down and asked for at the next launch.
            string folder = ScratchFolder();
            try
            {
                // Loading from the empty scratch folder gives defaults, with no window remembered.
                GraphicsTuning.Load(folder);
                var switch_ = new FullscreenSwitch(GraphicsTuning.Current, new Vector2D<int>(1600, 900));
                var window = new StandInWindow(new Vector2D<int>(160, 90),
                    new Vector2D<int>(1600, 900), Main, Second);
                switch_.Launch(window);
                window.Position = new Vector2D<int>(2100, 140);
                window.Size = new Vector2D<int>(2000, 1200);
                // The player has moved the window to 2100,140 on Second and resized it to
                // 2000x1200. Observe records this in Remembered, which SaveWindow then writes into
                // graphics.json.
                switch_.Observe(window);
                GraphicsTuning.SaveWindow(folder, switch_.Remembered);

                GraphicsTuning.Load(folder);
                // A fresh switch is built from the reloaded config. AtLaunch.Position is nullable,
                // and null means no position was asked for.
                var launch = new FullscreenSwitch(GraphicsTuning.Current, new Vector2D<int>(1600, 900)).AtLaunch;
                if (launch.Size != new Vector2D<int>(2000, 1200)
                    || launch.Position != new Vector2D<int>(2100, 140))
                {
                    Console.WriteLine("    closed as a 2000x1200 window at 2100,140, and the " +
                        $"next launch asked for {launch.Size} at " +
                        (launch.Position?.ToString() ?? "no position"));
                    return false;
                }
                return true;
            }
            finally
            {
                Cleanup(folder);
            }
        });
        failed += Check("a game closed fullscreen gives back the window the player had when F11 is pressed next launch", () =>
        {
            // The game closes fullscreen, the next launch opens fullscreen,
            // and one F11 later the player has their own window back.
            var at = new Vector2D<int>(300, 200);
            var size = new Vector2D<int>(1280, 720);

            var first = new FullscreenSwitch(new GraphicsConfig(), new Vector2D<int>(1600, 900));
            var window = new StandInWindow(at, size, Main);
            first.Launch(window);
            // Setting Position and Size after Launch puts the window at 300,200 and 1280x720
            // whatever Launch chose, before Observe records it.
            window.Position = at;
            window.Size = size;
            first.Observe(window);
            // After the toggle the window covers Main. The second Observe is made while fullscreen
            // and must not replace the remembered windowed frame.
            first.Toggle(window, new StandInSurroundings(window));
            first.Observe(window);

            var remembered = first.Remembered;
            // Remembered holds X, Y, Width and Height as separate fields, so each is compared with
            // the frame set before the toggle.
            if (remembered.Width != size.X || remembered.Height != size.Y
                || remembered.X != at.X || remembered.Y != at.Y)
            {
                Console.WriteLine($"    a {size} window at {at} taken fullscreen and closed " +
                    $"was written down as {remembered.Width}x{remembered.Height} at " +
                    $"{remembered.X},{remembered.Y}");
                return false;
            }

            // The next launch gets a config that is fullscreen and carries the remembered window.
            // One toggle should restore exactly that window, with no clip.
            var second = new FullscreenSwitch(
                new GraphicsConfig { Fullscreen = true, Window = remembered }, new Vector2D<int>(1600, 900));
            // GetValueOrDefault gives 0,0 when AtLaunch asks for no position.
            var fullscreen = new StandInWindow(second.AtLaunch.Position.GetValueOrDefault(), second.AtLaunch.Size, Main);
            second.Launch(fullscreen);
            second.Toggle(fullscreen, new StandInSurroundings(fullscreen));

            if (fullscreen.State != WindowState.Normal || fullscreen.Size != size
                || fullscreen.Position != at || fullscreen.Clip is not null)
            {
                Console.WriteLine($"    relaunched fullscreen, F11 gave back a {fullscreen.State} " +
                    $"{fullscreen.Size} window at {fullscreen.Position} cut to " +
                    $"{Shown(fullscreen.Clip)}, not the {size} one at {at}");
                return false;
            }
            return true;
        });
        failed += Check("a remembered window bigger than the display it opens on is cut down to fit", () =>
        {
            // A window saved on a larger display must not open off the edge
            // of a smaller one.
            var at = new Vector2D<int>(3000, 50);
            var size = new Vector2D<int>(2500, 1400);
            // A 2500x1400 window saved at 3000,50 belongs to a display that is not present. With
            // only Main, the window must end up inside Main's 1920x1032 work area.
            var switch_ = new FullscreenSwitch(
                new GraphicsConfig
                {
                    Window = new SavedWindow(at.X, at.Y, size.X, size.Y, false),
                }, new Vector2D<int>(1600, 900));
            var window = new StandInWindow(new Vector2D<int>(100, 100), switch_.AtLaunch.Size, Main);
            switch_.Launch(window);

            if (!Inside(window, Main.WorkArea))
            {
                Console.WriteLine($"    a {size.X}x{size.Y} window remembered at {at.X},{at.Y} " +
                    $"opened on a display whose work area is {Main.WorkArea.Size} as " +
                    $"{window.Size} at {window.Position}");
                return false;
            }
            return true;
        });
        failed += Check("a window closed maximised opens maximised, and keeps the size it restores to", () =>
        {
            var first = new FullscreenSwitch(new GraphicsConfig(), new Vector2D<int>(1600, 900));
            var window = new StandInWindow(new Vector2D<int>(200, 100), new Vector2D<int>(1200, 700), Main);
            first.Launch(window);
            window.Position = new Vector2D<int>(200, 100);
            window.Size = new Vector2D<int>(1200, 700);
            // Records the normal 1200x700 frame at 200,100 before any maximise.
            first.Observe(window);
            // Maximised to the work area.
            window.State = WindowState.Maximized;
            window.Position = Main.WorkArea.Origin;
            window.Size = Main.WorkArea.Size;
            // Observe on a maximised window is expected to set Maximized and to keep the earlier
            // 1200x700 as the size to restore to.
            first.Observe(window);

            var remembered = first.Remembered;
            if (!remembered.Maximized || remembered.Width != 1200 || remembered.Height != 700)
            {
                Console.WriteLine($"    maximised from 1200x700, it was written down as " +
                    $"{remembered.Width}x{remembered.Height}, maximised: {remembered.Maximized}");
                return false;
            }

            var second = new FullscreenSwitch(
                new GraphicsConfig { Window = remembered }, new Vector2D<int>(1600, 900));
            var maximized = new StandInWindow(
                second.AtLaunch.Position.GetValueOrDefault(), second.AtLaunch.Size, Main);
            second.Launch(maximized);
            if (maximized.State != WindowState.Maximized)
            {
                Console.WriteLine($"    closed maximised, it opened {maximized.State}");
                return false;
            }
            return true;
        });
        failed += Check("a game launched straight into fullscreen gives back a centred window the first time the player asks", () =>
        {
            // With nothing remembered, leaving fullscreen centres the window
            // on the work area of the display it was filling.
            var asked = new Vector2D<int>(1600, 900);
            // The window starts borderless at 50,50 on Main, as a launch into fullscreen leaves
            // it.
            var window = new StandInWindow(new Vector2D<int>(50, 50), asked, Main, Second)
            {
                Border = WindowBorder.Hidden,
            };
            var surroundings = new StandInSurroundings(window);
            var switch_ = new FullscreenSwitch(new GraphicsConfig { Fullscreen = true }, asked);
            switch_.Launch(window);
            switch_.Toggle(window, surroundings);

            var area = Main.WorkArea;
            // Main's work area is 1920x1032, so a 1600x900 window centres at 160,66: half of 320
            // across and half of 132 down.
            var at = area.Origin + new Vector2D<int>((area.Size.X - asked.X) / 2, (area.Size.Y - asked.Y) / 2);
            if (window.Size != asked || window.Position != at)
            {
                Console.WriteLine($"    a game launched fullscreen on a two-monitor desk gave back a " +
                    $"{window.Size} window at {window.Position}, not the {asked} one centred " +
                    $"at {at} on the display it was filling");
                return false;
            }
            return true;
        });
        failed += Check("the setting the pause menu's row reads changes the moment fullscreen is remembered", () =>
        {
            string folder = ScratchFolder();
            try
            {
                GraphicsTuning.Load(folder);
                // No Load follows the save. The check reads the value in memory that the save
                // itself set.
                GraphicsTuning.SaveFullscreen(folder, fullscreen: true);
                if (!GraphicsTuning.Current.Fullscreen)
                {
                    Console.WriteLine("    fullscreen was turned on and the " +
                        "setting in memory still reads off");
                    return false;
                }
                GraphicsTuning.SaveFullscreen(folder, fullscreen: false);
                if (GraphicsTuning.Current.Fullscreen)
                {
                    Console.WriteLine("    fullscreen was turned off and the " +
                        "setting in memory still reads on");
                    return false;
                }
                return true;
            }
            finally
            {
                Cleanup(folder);
            }
        });
        failed += Check("a remembered window too big for the display it comes back to is cut down to fit it", () =>
        {
            // A 1366x768 display on its own, where a remembered 2560x1440 window must shrink to
            // fit.
            var tiny = new Vector2D<int>(1366, 768);
            var plan = WindowMode.Plan(false, new Vector2D<int>(0, 0), new Vector2D<int>(2560, 1440),
                Alone(tiny), new[] { Alone(tiny) });
            if (plan.Size.X > tiny.X || plan.Size.Y > tiny.Y)
            {
                Console.WriteLine($"    a {tiny} display got a {plan.Size} window");
                return false;
            }
            return true;
        });
        failed += Check("a remembered window off the edge of the display is pulled back onto it", () =>
        {
            var display = new Vector2D<int>(1920, 1080);
            var plan = WindowMode.Plan(false, new Vector2D<int>(3000, 900), new Vector2D<int>(1280, 720),
                Alone(display), new[] { Alone(display) });
            // Alone puts the display at the origin, so the plan must lie between 0,0 and
            // 1920,1080. A window at 3000,900 of 1280x720 would end at 4280,1620.
            if (plan.Position.X + plan.Size.X > display.X
                || plan.Position.Y + plan.Size.Y > display.Y
                || plan.Position.X < 0 || plan.Position.Y < 0)
            {
                Console.WriteLine($"    a {plan.Size} window landed at {plan.Position} " +
                    $"on a {display} display");
                return false;
            }
            return true;
        });
        failed += Check("leaving fullscreen with nowhere remembered centres the window instead", () =>
        {
            var display = new Vector2D<int>(1920, 1080);
            var plan = WindowMode.Plan(false, null, new Vector2D<int>(1600, 900),
                Alone(display), new[] { Alone(display) });
            // Centring on 1920x1080 gives (1920-1600)/2 = 160 across and (1080-900)/2 = 90 down.
            var expected = new Vector2D<int>(
                (display.X - 1600) / 2, (display.Y - 900) / 2);
            if (plan.Position != expected)
            {
                Console.WriteLine($"    a 1600x900 window on a {display} display should " +
                    $"centre at {expected}, got {plan.Position}");
                return false;
            }
            return true;
        });
        failed += Check("a display smaller than the smallest allowed window is handled rather than thrown on", () =>
        {
            var display = Alone(new Vector2D<int>(100, 80));
            var plan = WindowMode.Plan(false, new Vector2D<int>(0, 0), new Vector2D<int>(1600, 900),
                display, new[] { display });
            // A 100x80 display is smaller than the minimum window. The plan is expected to stay at
            // the 640x360 floor rather than shrink to the display or throw.
            if (plan.Size.X != 640 || plan.Size.Y != 360)
            {
                Console.WriteLine($"    expected the minimum window, got {plan.Size}");
                return false;
            }
            return true;
        });
        failed += Check("the interface fits the screen at every shape a monitor comes in", () =>
        {
            // The expected scale is the smaller of width/1920 and height/1080. A 3440x1440 screen
            // gives 1.79 and 1.33, so 4/3. A 1080x1920 portrait screen gives 0.5625 and 1.78, so
            // 0.5625.
            foreach (var (width, height, expected, why) in new[]
            {
                (1920, 1080, 1f, "the reference screen itself"),
                (1600, 900, 0.8333333f, "the window the game opens in"),
                (3840, 2160, 2f, "a 4K screen"),
                (3440, 1440, 4f / 3, "an ultrawide, where the height has to decide"),
                (2560, 1080, 1f, "a 21:9, where the height is exactly the reference"),
                (1080, 1920, 0.5625f, "a screen stood on its end"),
            })
            {
                float scale = WindowMode.UiScale(width, height);
                if (MathF.Abs(scale - expected) > 1e-4f)
                {
                    Console.WriteLine($"    {why} ({width}x{height}) wanted " +
                        $"{expected:F4} and got {scale:F4}");
                    return false;
                }
                // The 1920x1080 reference canvas at that scale must fit inside the screen, with
                // half a pixel of slack for float rounding.
                if (scale * 1920f > width + 0.5f
                    || scale * 1080f > height + 0.5f)
                {
                    Console.WriteLine($"    {why} ({width}x{height}) drew a " +
                        $"{scale * 1920f:F0}x{scale * 1080f:F0} " +
                        "canvas, which does not fit");
                    return false;
                }
            }
            return true;
        });
        failed += Check("the interface stops shrinking before it is unreadable, and stops growing before it is a wall", () =>
        {
            // 640x360 would give one third by the ratio, but the check expects the floor of 0.5.
            float floor = WindowMode.UiScale(640, 360);
            if (MathF.Abs(floor - 0.5f) > 1e-4f)
            {
                Console.WriteLine($"    the smallest window the game restores to, " +
                    $"640x360, drew the interface at {floor:F4} " +
                    $"rather than the {0.5f:F4} it floors at");
                return false;
            }
            // 15360x8640 would give 8 by the ratio, and the check expects the cap of 3.
            float cap = WindowMode.UiScale(15360, 8640);
            if (MathF.Abs(cap - 3f) > 1e-4f)
            {
                Console.WriteLine($"    a 15360x8640 wall drew the interface at " +
                    $"{cap:F4} rather than the {3f:F4} it caps at");
                return false;
            }
            return true;
        });
        // The summary line is printed after every check has run, and the same count is returned to
        // the caller.
        string result = failed == 0 ? "All fullscreen checks passed." : $"{failed} fullscreen check(s) FAILED.";
        Console.WriteLine(result);
        return failed;
    }

    /// <summary>A display at the origin with no taskbar.</summary>
    private static WindowMode.Display Alone(Vector2D<int> size) =>
        new(new Rectangle<int>(Vector2D<int>.Zero, size),
            new Rectangle<int>(Vector2D<int>.Zero, size));

    private static readonly WindowMode.Display Main = new(
        new(0, 0, 1920, 1080), new(0, 0, 1920, 1032));
    /// <summary>
    /// Second is 2560x1440, directly to Main's right from x 1920, with no taskbar.
    /// </summary>
    private static readonly WindowMode.Display Second = new(
        new(1920, 0, 2560, 1440), new(1920, 0, 2560, 1440));
    /// <summary>
    /// Below is the same size as Main and sits directly under it from y 1080, with no taskbar.
    /// </summary>
    private static readonly WindowMode.Display Below = new(
        new(0, 1080, 1920, 1080), new(0, 1080, 1920, 1080));

    // A window that remembers its own position and size while maximised or
    // fullscreen, so Apply's callers see what the switch is supposed to undo.
    private sealed class StandInWindow : WindowMode.IWindowSurface
    {
        /// <summary>
        /// Unplug removes displays from this list, so it is built from the array passed in rather
        /// than held as that array.
        /// </summary>
        private readonly List<WindowMode.Display> _displays;
        private WindowState _state;
        /// <summary>
        /// _positionBefore and _sizeBefore hold the normal frame while the window is maximised or
        /// fullscreen, and are written back when it leaves either state.
        /// </summary>
        private Vector2D<int> _position, _size, _positionBefore, _sizeBefore;

        public StandInWindow(Vector2D<int> position, Vector2D<int> size, params WindowMode.Display[] displays)
        {
            _position = position;
            _size = size;
            _displays = displays.ToList();
        }

        /// <summary>
        /// Every State assignment is appended here, including repeats of the current state.
        /// </summary>
        public List<WindowState> StatesAsked { get; } = new();

        /// <summary>Unplug a monitor while this window is fullscreen on it.</summary>
        public void Unplug(WindowMode.Display display) => _displays.Remove(display);

        /// <summary>Carry the window onto another display, keeping its offset.</summary>
        public void CarryTo(WindowMode.Display display) =>
            _position = display.Bounds.Origin + (_position - Display.Bounds.Origin);

        /// <summary>
        /// Covers its display: a normal borderless window at the display's
        /// origin, at least the display's size, cut back to exactly it.
        /// </summary>
        public bool FillsItsDisplay =>
            State == WindowState.Normal
            && Border == WindowBorder.Hidden
            && _position == Display.Bounds.Origin
            && _size.X >= Display.Bounds.Size.X && _size.Y >= Display.Bounds.Size.Y
            && Clip == Display.Bounds.Size;

        public WindowState State
        {
            get => _state;
            set
            {
                // The request is recorded before the no-change return, so repeated requests are
                // visible to the checks too.
                StatesAsked.Add(value);
                if (value == _state)
                {
                    return;
                }
                // Leaving maximised or fullscreen puts back the frame it had before.
                if (_state is WindowState.Maximized or WindowState.Fullscreen)
                {
                    // Restores the normal frame before any new state is entered, so going from
                    // maximised straight to fullscreen saves the normal frame, not the maximised
                    // one.
                    _position = _positionBefore;
                    _size = _sizeBefore;
                }
                if (value is WindowState.Maximized or WindowState.Fullscreen)
                {
                    // Fullscreen takes the first display; maximised takes the
                    // work area of the display the window is on.
                    Rectangle<int> area = value == WindowState.Fullscreen
                        ? _displays[0].Bounds
                        : Display.WorkArea;
                    // Saves the current frame only on entering Maximized or Fullscreen. A later
                    // restore then returns to it.
                    _positionBefore = _position;
                    _sizeBefore = _size;
                    _position = area.Origin;
                    _size = area.Size;
                }
                _state = value;
            }
        }
        public WindowBorder Border { get; set; }
        public Vector2D<int> Position
        {
            get => _position;
            // Writes are dropped unless the state is Normal, so any caller placing the window must
            // leave Maximized first.
            set { if (_state == WindowState.Normal) { _position = value; } }
        }
        public Vector2D<int> Size
        {
            get => _size;
            set { if (_state == WindowState.Normal) { _size = value; } }
        }
        /// <summary>
        /// Null means nothing is cut away.
        /// </summary>
        public Vector2D<int>? Clip { get; set; }

        /// <summary>The display holding the window's top-left corner, or else the first.</summary>
        public WindowMode.Display Display
        {
            get
            {
                // Bounds are half-open, so x 1920 belongs to Second, not Main.
                foreach (var display in _displays)
                {
                    var bounds = display.Bounds;
                    if (_position.X >= bounds.Origin.X
                        && _position.X < bounds.Origin.X + bounds.Size.X
                        && _position.Y >= bounds.Origin.Y
                        && _position.Y < bounds.Origin.Y + bounds.Size.Y)
                    {
                        return display;
                    }
                }
                // A window off every display, including one whose display was unplugged, reports
                // the first display in the list.
                return _displays[0];
            }
        }

        public IReadOnlyList<WindowMode.Display> Displays => _displays;
    }

    // Records each setting written down and each time the mouse is taken
    // back, with whether the window covered its display at that moment.
    private sealed class StandInSurroundings : FullscreenSwitch.ISurroundings
    {
        /// <summary>
        /// The window is kept so that each recorded event can note whether it covered its display
        /// at that moment.
        /// </summary>
        private readonly StandInWindow _window;

        public StandInSurroundings(StandInWindow window) => _window = window;

        public List<bool> Written { get; } = new();
        public List<bool> FilledWhenWritten { get; } = new();
        public List<bool> FilledWhenTakenBack { get; } = new();

        public int TimesTheMouseWasTakenBack => FilledWhenTakenBack.Count;

        public void RememberSetting(bool fullscreen)
        {
            Written.Add(fullscreen);
            // Captures whether the window covered its display at the moment of the write, which
            // lets the checks see whether the write came before or after the window changed.
            FilledWhenWritten.Add(_window.FillsItsDisplay);
        }

        /// <summary>
        /// Each recapture adds one entry, so the list's length is the number of recaptures.
        /// </summary>
        public void ReassertMouseCapture() => FilledWhenTakenBack.Add(_window.FillsItsDisplay);
    }

    /// <summary>
    /// The far edges are inclusive, so a window 1920 wide at x 0 fits exactly in a 1920-wide area.
    /// </summary>
    private static bool Inside(StandInWindow window, Rectangle<int> area) =>
        window.Position.X >= area.Origin.X
        && window.Position.Y >= area.Origin.Y
        && window.Position.X + window.Size.X <= area.Origin.X + area.Size.X
        && window.Position.Y + window.Size.Y <= area.Origin.Y + area.Size.Y;

    /// <summary>
    /// Prints "nothing" for a missing clip instead of an empty string.
    /// </summary>
    private static string Shown(Vector2D<int>? clip) => clip?.ToString() ?? "nothing";

    private static string ScratchFolder()
    {
        // Format N gives 32 hex digits with no hyphens, so each folder name is fresh.
        string folder = Path.Combine(Path.GetTempPath(),
            "belnozo-fullscreen-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// Loads the game's own graphics.json again and deletes the scratch folder.
    /// </summary>
    private static void Cleanup(string dir)
    {
        // Each settings check points GraphicsTuning at a scratch folder and changes Current.
        // Reloading from Paths.ContentRoot leaves Current holding the game's own settings again
        // before the folder is deleted.
        GraphicsTuning.Load(Paths.ContentRoot);
        // A failed delete is ignored, so leftover files in the temporary folder never fail a
        // check.
        try { Directory.Delete(dir, recursive: true); } catch { }
    }

    private static int Check(string name, Func<bool> test)
    {
        bool ok;
        try
        {
            // A thrown exception counts as a failure, and its type and message are printed. One
            // throwing check therefore does not stop the checks after it.
            ok = test();
        }
        catch (Exception ex)
        {
            Console.WriteLine("    threw " + ex.GetType().Name + ": " + ex.Message);
            ok = false;
        }
        Console.WriteLine("  " + (ok ? "pass" : "FAIL") + "  " + name);
        return ok ? 0 : 1;
    }

    /// <summary>
    /// CamelCase produces keys such as fullscreen, which the checks above remove or look for, and
    /// indented output writes a file laid out on separate lines.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };
}
