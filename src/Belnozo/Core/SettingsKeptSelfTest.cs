using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Belnozo.Items;

namespace Belnozo.Core;

/// <summary>
/// A switch flipped on the settings page is a choice about the machine the game sits on, not about
/// whichever world is open. Volumetric fog, depth of field, ambient occlusion, fullscreen, how
/// loud the music and the nature noises are, whether the water is the high-definition kind or the
/// natural-terrain one with its traced reflections on or off, and whether the sun's and the
/// moon's rays on it show: every one of those is a setting, and a setting is saved in graphics.json
/// beside the engine rather than inside the world being played.
///
/// So the chosen value is there the next time the game starts, and it changes no world: no save
/// written since fog and depth of field left the save file carries either of them, graphics.json
/// is written beside the world list, and the next launch reads it back. This checks each of that,
/// without opening a window or writing the machine's own graphics.json: it points the game's read
/// of that file at a folder it makes, and deletes it when it is done.
/// </summary>
public static class SettingsKeptSelfTest
{
    public static int Run()
    {
        int failures = 0;
        failures += Check("volumetric fog and depth of field chosen on the settings page are still set the next time the game launches", () =>
        {
            var scratch = ScratchFolder();
            try
            {
                // Loading first makes the scratch folder the place the saves below write to, so
                // the machine's own graphics.json is never touched.
                GraphicsTuning.Load(scratch);

                GraphicsTuning.SaveVolumetricFog(scratch, false);
                GraphicsTuning.SaveDepthOfField(scratch, false);

                // A launch reads the file the settings page writes.
                GraphicsTuning.Load(scratch);
                if (GraphicsTuning.Current.VolumetricFogEnabled || GraphicsTuning.Current.DepthOfFieldEnabled)
                    return Say($"    turned both off, and the next launch came up with fog {GraphicsTuning.Current.VolumetricFogEnabled} and depth of field {GraphicsTuning.Current.DepthOfFieldEnabled}");

                // And back on: each is saved on its own, so turning one off and back on again
                // brings only that one back.
                GraphicsTuning.SaveVolumetricFog(scratch, true);
                GraphicsTuning.Load(scratch);
                // Depth of field must still be off here; if saving fog wrote both switches, it
                // would have come back on.
                return GraphicsTuning.Current.VolumetricFogEnabled && !GraphicsTuning.Current.DepthOfFieldEnabled
                    || Say($"    turned fog back on alone, and the next launch did not come up with fog on and depth of field still off");
            }
            finally { Cleanup(scratch); }
        });
        failures += Check("the water and the light on it: a machine that never chose has high-definition water, its traced reflections and the rays all on, and what is chosen holds across a launch", () =>
        {
            // The three settings a world can no longer carry, because the switch for them is
            // beside the volumetric fog and the depth of field rather than in a save file. A
            // machine that has never chosen has all three on; and what is chosen is held beside
            // the engine the same as fog and depth of field, and survives a launch.
            var scratch = ScratchFolder();
            try
            {
                // The scratch folder has no graphics.json yet, so this load shows what a machine
                // that never chose gets.
                GraphicsTuning.Load(scratch);
                var defaults = GraphicsTuning.Current;
                if (!defaults.HdWater || !defaults.WaterRaytracedReflections || !defaults.SunMoonRaysEnabled)
                    return Say($"    a machine that never chose came up with water {defaults.HdWater}, traced {defaults.WaterRaytracedReflections} and rays {defaults.SunMoonRaysEnabled}");

                GraphicsTuning.SaveHdWater(scratch, false);
                GraphicsTuning.SaveWaterRaytracing(scratch, false);
                GraphicsTuning.SaveSunMoonRays(scratch, false);

                // A launch reads the file the settings page writes, the same as fog's.
                GraphicsTuning.Load(scratch);
                var kept = GraphicsTuning.Current;
                return !kept.HdWater && !kept.WaterRaytracedReflections && !kept.SunMoonRaysEnabled
                    || Say($"    chose all three off, and the next launch came up with water {kept.HdWater}," +
                        $" traced {kept.WaterRaytracedReflections} and rays {kept.SunMoonRaysEnabled}");
            }
            finally { Cleanup(scratch); }
        });
        failures += Check("remembering fog or depth of field leaves every other dial in graphics.json exactly as it was written, and no litter beside it", () =>
        {
            var scratch = ScratchFolder();
            var file = Path.Combine(scratch, "graphics.json");
            try
            {
                var written = new GraphicsConfig
                {
                    Exposure = 1.37f,
                    ShadowResolution = 4096,
                    AmbientOcclusionEnabled = false,
                    Fullscreen = true,
                    VolumetricFogEnabled = true,
                    DepthOfFieldEnabled = true,
                };
                // The file is written with camelCase names and indentation, so its keys are the
                // ones the game's own settings file uses; the values differ from every live
                // default so a save that rewrote the file from memory would show.
                File.WriteAllText(file, JsonSerializer.Serialize(written, PlainJson()));

                // What the settings page does: start from the live values, change the two
                // switches on it, save the whole lot.
                GraphicsTuning.Current.Exposure = 9f;          // something the page's picture held
                GraphicsTuning.Current.ShadowResolution = 512;
                GraphicsTuning.SaveVolumetricFog(scratch, false);
                GraphicsTuning.SaveDepthOfField(scratch, false);

                GraphicsTuning.Load(scratch);
                var back = GraphicsTuning.Current;
                if (back.VolumetricFogEnabled || back.DepthOfFieldEnabled)
                    return Say($"    the two settings that were meant to be written did not survive");
                // Exposure is a float read back through JSON, so it is compared within 0.0001
                // rather than exactly.
                if (MathF.Abs(back.Exposure - 1.37f) > 0.0001f || back.ShadowResolution != 4096
                    || back.AmbientOcclusionEnabled || !back.Fullscreen)
                    return Say($"    the file's other dials came back exposure {back.Exposure}, shadows {back.ShadowResolution}," +
                        $" ambient occlusion {back.AmbientOcclusionEnabled}, fullscreen {back.Fullscreen}");
                // A save writes a side file first and then moves it into place; after two saves
                // that side file must be gone, or the folder gathers a leftover on every change.
                return !File.Exists(GraphicsTuning.WritingFileIn(scratch))
                    || Say("    the half-written file was left lying beside graphics.json");
            }
            finally { Cleanup(scratch); }
        });
        failures += Check("no save carries a setting from the settings page, so no world loaded or begun can change one", () =>
        {
            string[] settings = new[]
            {
                "volumetricFog", "volumetricFogEnabled", "depthOfField", "depthOfFieldEnabled",
                "ambientOcclusion", "ambientOcclusionEnabled", "fullscreen", "musicVolume", "natureVolume",
                "hdWater", "waterRaytracedReflections", "sunMoonRaysEnabled"
            };

            // The shape of SaveData, before writing anything: a setting added to it would be
            // something a world could put back.
            var inTheClass = typeof(SaveData).GetProperties().Select(p => p.Name)
                .Where(name => settings.Contains(name, StringComparer.OrdinalIgnoreCase))
                .ToList();
            if (inTheClass.Count > 0)
                return Say("    a save still carries " + string.Join(", ", inTheClass));

            // And the file a save actually is.
            var scratch = ScratchFolder();
            try
            {
                var path = Path.Combine(scratch, "save_1.json");
                // Only the name and the seed matter here; the empty list, the null and the zeros
                // stand for a fresh world with nothing in it.
                SaveSystem.Write(SaveSystem.Capture(new Player(), 0, 0, 1, 1, "Kept", [], null, 16), path);
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                // Only the top level of the written save is searched, so a setting nested inside
                // another object would not be found.
                var carried = doc.RootElement.EnumerateObject().Select(p => p.Name)
                    .Where(name => settings.Contains(name, StringComparer.OrdinalIgnoreCase))
                    .ToList();
                return carried.Count == 0 || Say("    a written save holds " + string.Join(", ", carried));
            }
            finally { Cleanup(scratch); }
        });
        failures += Check("a save written while fog and depth of field still rode in it still opens", () =>
        {
            // An older save still holds the keys, with an old value, and reading it must still work.
            var scratch = ScratchFolder();
            try
            {
                var path = Path.Combine(scratch, "save_1.json");
                // Seed 4242 and the name "Older" are what the read must hand back, showing the
                // save's own fields survive the extra keys.
                SaveSystem.Write(SaveSystem.Capture(new Player(), 0, 0, 4242, 1, "Older", [], null, 16), path);
                var saved = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
                // The two keys are put back in by hand, the way a save written before they were
                // removed would hold them.
                saved["volumetricFog"] = false;
                saved["depthOfField"] = false;
                File.WriteAllText(path, saved.ToJsonString());

                var read = SaveSystem.Read(path);
                // A null from Read means the save failed to open, which is the failure this check
                // exists for.
                if (read == null) return Say("    an older save carrying the two keys no longer reads");
                return read.Seed == 4242 && read.Name == "Older"
                    || Say($"    an older save read back as {read.Name}, seed {read.Seed}");
            }
            finally { Cleanup(scratch); }
        });
        return failures;
    }

    private static JsonSerializerOptions PlainJson() => new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private static string ScratchFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "belnozo-kept-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static void Cleanup(string dir)
    {
        // Reloading from the content root puts the live settings back to the machine's own file,
        // so a check that pointed them at a scratch folder leaves no scratch values behind for the
        // next check or the game.
        GraphicsTuning.Load(Paths.ContentRoot);   // the file the settings page writes, not a scratch folder's copy of it
        // Deleting the folder may fail, for example if a file is still held open; that failure is
        // ignored so that it neither replaces the check's own result nor hides the exception it
        // threw.
        try { Directory.Delete(dir, true); } catch { }
    }

    /// <summary>
    /// Returns false so a failing branch can print its message and fail the check in one
    /// expression, as in "ok || Say(...)".
    /// </summary>
    private static bool Say(string line) { Console.WriteLine(line); return false; }
    /// <summary>
    /// Any exception thrown by a check counts as one failure and is printed, so the remaining
    /// checks still run and Run returns the number that failed.
    /// </summary>
    private static int Check(string name, Func<bool> test)
    {
        bool ok;
        try { ok = test(); }
        catch (Exception ex) { Console.WriteLine("    threw " + ex.GetType().Name + ": " + ex.Message); ok = false; }
        Console.WriteLine("  " + (ok ? "pass" : "FAIL") + "  " + name);
        return ok ? 0 : 1;
    }
}
