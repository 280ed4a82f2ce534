using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Belnozo.Core;

// These are plain settings read once at startup from graphics.json under the
// content root.
public sealed class GraphicsConfig
{
    public bool Fullscreen { get; set; }
    public int LodThreads { get; set; }
    public float DayLengthSeconds { get; set; } = 600.0f;
    public float StartTimeOfDay { get; set; } = 0.35f;
    public bool PauseDayCycle { get; set; }
    public float Exposure { get; set; } = 1.0f;
    public float Filmic { get; set; } = 0.25f;
    public float Contrast { get; set; } = 1.06f;
    public float Saturation { get; set; } = 1.12f;
    public float SkyBounce { get; set; } = 0.30f;
    public float AmbientDay { get; set; } = 0.32f;
    public float AmbientNight { get; set; } = 0.10f;
    // The colour of a torch and a lamp, times how bright. The channels run
    // above 1, and that is what drives the bloom.
    public float BlockLightR { get; set; } = 1.05f;
    public float BlockLightG { get; set; } = 0.62f;
    public float BlockLightB { get; set; } = 0.28f;

    [JsonIgnore]
    public Vector3 BlockLightColour => new Vector3(BlockLightR, BlockLightG, BlockLightB);

    // The one light in a cave that is not sunlight and not a torch. 0 is the
    // old look, and useless once caves go deep.
    public float InteriorFloor { get; set; } = 0.22f;
    // Light bounced back up from the ground, which is only knowable after the
    // ground is baked. 0 is the old flat shadow.
    public float GroundBounce { get; set; } = 0.45f;
    public float LightWrap { get; set; } = 0.35f;
    public float FogStartFraction { get; set; } = 0.74f;
    public float FogEndFraction { get; set; } = 0.97f;
    public SavedWindow? Window { get; set; }

    // A dev switch read from the file but never written back out.
    [JsonIgnore]
    public bool ProbeTimers { get; set; }

    [JsonIgnore]
    public int? ViewChunks { get; set; }
    
    public bool ShadowsEnabled { get; set; } = true;
    public int ShadowResolution { get; set; } = 2048;
    public float ShadowDistanceMetres { get; set; } = 42.0f;
    public float ShadowStrength { get; set; } = 0.45f;
    public float ShadowBias { get; set; } = 1.6f;
    [JsonPropertyName("ambientOcclusion")]
    public bool AmbientOcclusionEnabled { get; set; } = true;

    // The plants, one switch per kind so a weaker machine can keep a pretty
    // field without paying for every patch in it.
    public bool HdGrass { get; set; } = true;
    public bool HdFlowers { get; set; } = true;
    public bool HdFerns { get; set; } = true;
    public bool HdMushrooms { get; set; } = true;
    public bool HdReeds { get; set; } = true;
    public bool HdBushes { get; set; } = true;
    public bool HdGroundClutter { get; set; } = true;
    public bool FlowersSway { get; set; } = true;
    public float FloraDetailMetres { get; set; } = 96f;
    public float FloraBandMetres { get; set; } = 12f;
    public float ClutterDistanceMetres { get; set; } = 72f;
    /// <summary>
    /// Plants are gated one kind at a time through FloraOn; a FloraCategory value not listed there
    /// reads as off rather than on.
    /// </summary>
    public float FloraFadeMetres { get; set; } = 18f;

    public bool FloraOn(Belnozo.World.Flora.FloraCategory category) => category switch
    {
        Belnozo.World.Flora.FloraCategory.Grass => HdGrass,
        Belnozo.World.Flora.FloraCategory.Flowers => HdFlowers,
        Belnozo.World.Flora.FloraCategory.Ferns => HdFerns,
        Belnozo.World.Flora.FloraCategory.Mushrooms => HdMushrooms,
        Belnozo.World.Flora.FloraCategory.Reeds => HdReeds,
        Belnozo.World.Flora.FloraCategory.Bushes => HdBushes,
        Belnozo.World.Flora.FloraCategory.Clutter => HdGroundClutter,
        _ => false,
    };

    // One bit per plant kind that is switched on, the first kind left out.
    [JsonIgnore]
    public int FloraMask
    {
        // Bit n is set for category n, so a category's enum value must stay below 31 for the shift
        // to land inside the int. The default category is never set: with Grass and Ferns on, for
        // example, bits 1 and 3 give 10 only if those are their values.
        get
        {
            int mask = 0;
            foreach (var category in Enum.GetValues<Belnozo.World.Flora.FloraCategory>())
                if (category != default && FloraOn(category))
                    mask |= 1 << (int)category;
            return mask;
        }
    }

    // The water surface, with waves that sell it as water rather than a tile.
    public bool HdWater { get; set; } = true;

    // Whether the distant reflections are raytraced.
    public bool WaterRaytracedReflections { get; set; } = true;

    // Crepuscular rays off the low sun and moon.
    public bool SunMoonRaysEnabled { get; set; } = true;

    // The image rescaler. Keys are Belnozo.Rendering.Upscale.UpscaleMath.Key:
    // "off" renders native, "quality", "balanced", "performance",
    // "ultraperformance" are the DLSS modes, and "dlaa" is native resolution
    // with DLSS's network on top.
    public string Upscaler { get; set; } = "quality";

    // How clear the water is. Defaults are byte-for-byte what each shader did when it
    // carried its own constant.
    public float WaterMurkR { get; set; } = 0.070f;
    public float WaterMurkG { get; set; } = 0.115f;
    public float WaterMurkB { get; set; } = 0.095f;

    [JsonIgnore]
    public Vector3 WaterMurk => new Vector3(WaterMurkR, WaterMurkG, WaterMurkB);

    public float WaterReflectivity { get; set; } = 0.035f;
    public float WaterWaves { get; set; } = 1.0f;
    public float WaterEdgeVoxels { get; set; } = 0.9f;
    
    public float WaterSunGlint { get; set; } = 1.0f;

    // The summed lamp and torch light that turns the glints on.
    public float WaterLampGlint { get; set; } = 1.0f;
    public float WaterLampReachMetres { get; set; } = 40f;
    public float SunRaysStrength { get; set; } = 0.42f;
    public float MoonRaysStrength { get; set; } = 0.30f;
    public float GearShine { get; set; } = 1f;

    // Depth of field: what you are looking at stays sharp, and distance falls away into blur.
    public bool DepthOfFieldEnabled { get; set; } = true;  
    public float FocusDistanceMetres { get; set; } = 7f;
    public float FocusRangeMetres { get; set; } = 26f;
    public float BlurStrength { get; set; } = 2.4f;
    public float NearBlurScale { get; set; } = 0.45f;

    public bool VolumetricFogEnabled { get; set; } = true;
    public int FogSteps { get; set; } = 24;
    public float FogDensity { get; set; } = 0.55f;
    public float FogCoverage { get; set; } = 0.52f;
    public float FogBaseMetres { get; set; } = 44f;
    public float FogFadeMetres { get; set; } = 26f;
    public float FogCloudSizeMetres { get; set; } = 46f;
    public float FogDriftSpeed { get; set; } = 0.9f;
    public float FogMaxDistanceMetres { get; set; } = 220f;

    public int DetailChunks { get; set; } = 16;
    public int LodUploadBytesPerFrame { get; set; } = 1500000;
    public float LodCrossfadeSeconds { get; set; } = 0.35f;

    public GraphicsConfig()
    {
    }
}

public sealed record SavedWindow(
    int? X,
    int? Y,
    int Width,
    int Height,
    bool Maximized);

public static class GraphicsTuning
{
    /// <summary>
    /// Camel case is what links a property to its key in the file, so HdWater is stored as
    /// "hdWater". WriteOneKey names keys by hand and must use the same spelling.
    /// AmbientOcclusionEnabled is the one exception, pinned to "ambientOcclusion".
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.Never };

    // Read from anywhere, read-only. A mutable backing field is fine; the
    // setter is private so nothing outside this class swaps it silently.
    public static GraphicsConfig Current { get; private set; } = new GraphicsConfig();

    /// <summary>
    /// Every read and write goes through this one path, so the staged file sits beside it and
    /// File.Replace stays within a single directory.
    /// </summary>
    private static string FileIn(string contentRoot) => Path.Combine(contentRoot, "graphics.json");

    // Where a save is written before it replaces the file, so that a
    // half-written file is not what the next start reads.
    public static string WritingFileIn(string contentRoot) => FileIn(contentRoot) + ".writing";

    public static void Load(string contentRoot)
    {
        string path = FileIn(contentRoot);

        try
        {
            // A missing file is written out in full first, so the player has every key to edit. If
            // that write fails, the catch below falls back to defaults.
            if (!File.Exists(path)) // first ever launch: offer every tunable
                File.WriteAllText(path, JsonSerializer.Serialize(new GraphicsConfig(), Json));

            string text = File.ReadAllText(path);
            // A literal JSON null deserialises to null and falls back to defaults here. Keys
            // missing from the file keep the initialisers on the properties.
            GraphicsConfig settings = JsonSerializer.Deserialize<GraphicsConfig>(text, Json) ?? new GraphicsConfig();
            // These two properties are JsonIgnore, so the deserialiser skips them and they have to
            // be read from the raw text again.
            settings.ProbeTimers = ReadProbeTimers(text);
            settings.ViewChunks = ReadViewChunks(text);
            Current = settings;
        }
        catch (Exception error)
        {
            // Any failure, whether unreadable text, bad JSON or a wrong type, replaces every
            // setting with the defaults rather than keeping a partial load.
            Console.WriteLine("graphics.json failed to load, using defaults: " + error.Message);
            Current = new GraphicsConfig();
        }
    }

    // Read from the same parse as the graphics themselves, but kept out of
    // the serialised settings: this is a dev switch, not a setting, and would
    // otherwise be saved back out by anything that writes the graphics config.
    static bool ReadProbeTimers(string text)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(text);
            // If the key appears more than once, the last one wins. Only a literal true turns the
            // switch on; "true" as a string, 1 or a missing key all read as false.
            return doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object
                && doc.RootElement.EnumerateObject()
                    .Where(p => p.NameEquals("probeTimers"))
                    .Select(p => p.Value.ValueKind == System.Text.Json.JsonValueKind.True)
                    .LastOrDefault();
        }
        catch (Exception) { return false; }
    }

    // The view distance is read from the same parse rather than written back
    // out with the rest of the settings.
    static int? ReadViewChunks(string text)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(text);

            // A value that is not an Int32 number reads as null, meaning unset, rather than
            // failing. A number is pulled onto ViewDistance's ladder before it is used.
            return doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object
                ? doc.RootElement.EnumerateObject()
                    .Where(p => p.NameEquals("viewChunks"))
                    .Select(p => p.Value.ValueKind == System.Text.Json.JsonValueKind.Number && p.Value.TryGetInt32(out int n)
                        ? (int?)ViewDistance.ClampToLadder(n)
                        : null)
                    .LastOrDefault()
                : null;
        }
        catch (Exception) { return null; }
    }

    // Each remembers one key straight to the file, with no menu in between,
    // so that a new game opens on what the last one left it at. The setting
    // outlives the saved game: a setting and a save are different kinds of thing.
    public static void SaveViewDistance(string contentRoot, int chunks)
    {
        // The value is clamped once and used for both memory and disk, so the two can never
        // disagree.
        int value = ViewDistance.ClampToLadder(chunks);
        Current.ViewChunks = value;
        WriteOneKey(contentRoot, "viewChunks", value, "the view distance will not be remembered");
    }

    public static void SaveAmbientOcclusion(string contentRoot, bool enabled)
    {
        Current.AmbientOcclusionEnabled = enabled;
        WriteOneKey(contentRoot, "ambientOcclusion", enabled, "ambient occlusion will not be remembered");
    }

    public static void SaveVolumetricFog(string contentRoot, bool enabled)
    {
        Current.VolumetricFogEnabled = enabled;
        WriteOneKey(contentRoot, "volumetricFogEnabled", enabled, "volumetric fog will not be remembered");
    }

    public static void SaveDepthOfField(string contentRoot, bool enabled)
    {
        Current.DepthOfFieldEnabled = enabled;
        WriteOneKey(contentRoot, "depthOfFieldEnabled", enabled, "depth of field will not be remembered");
    }

    public static void SaveHdWater(string contentRoot, bool enabled)
    {
        Current.HdWater = enabled;
        WriteOneKey(contentRoot, "hdWater", enabled, "high definition water will not be remembered");
    }

    public static void SaveFlora(string contentRoot, FloraSetting setting, System.Text.Json.Nodes.JsonNode value)
    {
        // A value that is not a JSON bool throws here, before anything is written, and the
        // exception goes back to the caller uncaught. A FloraSetting not listed in the switch
        // changes nothing in memory, yet KeyOf still writes it to the disk as flowersSway.
        var c = Current;
        switch (setting)
        {
            case FloraSetting.Grass: c.HdGrass = value.GetValue<bool>(); break;
            case FloraSetting.Flowers: c.HdFlowers = value.GetValue<bool>(); break;
            case FloraSetting.Ferns: c.HdFerns = value.GetValue<bool>(); break;
            case FloraSetting.Mushrooms: c.HdMushrooms = value.GetValue<bool>(); break;
            case FloraSetting.Reeds: c.HdReeds = value.GetValue<bool>(); break;
            case FloraSetting.Bushes: c.HdBushes = value.GetValue<bool>(); break;
            case FloraSetting.GroundClutter: c.HdGroundClutter = value.GetValue<bool>(); break;
            case FloraSetting.Sway: c.FlowersSway = value.GetValue<bool>(); break;
        }
        WriteOneKey(contentRoot, KeyOf(setting), value, "the foliage setting will not be remembered");
    }

    /// <summary>
    /// Every setting not named below, Sway included, maps to flowersSway.
    /// </summary>
    public static string KeyOf(FloraSetting setting) => setting switch
    {
        FloraSetting.Grass => "hdGrass",
        FloraSetting.Flowers => "hdFlowers",
        FloraSetting.Ferns => "hdFerns",
        FloraSetting.Mushrooms => "hdMushrooms",
        FloraSetting.Reeds => "hdReeds",
        FloraSetting.Bushes => "hdBushes",
        FloraSetting.GroundClutter => "hdGroundClutter",
        _ => "flowersSway",
    };

    // The upscaler, by its key ("off", "quality", "dlaa" and so on), the same
    // key the settings panel writes. KeyOf cannot say this: the mode is not a
    // FloraSetting.
    public static void SaveUpscaler(string contentRoot, Belnozo.Rendering.Upscale.UpscaleMode mode)
    {
        // The mode is turned into its key so memory, disk and the settings panel all hold the same
        // string.
        string key = Belnozo.Rendering.Upscale.UpscaleMath.Key(mode);
        Current.Upscaler = key;
        WriteOneKey(contentRoot, "upscaler", key, "the DLSS setting will not be remembered");
    }

    public static void SaveWaterRaytracing(string contentRoot, bool enabled)
    {
        Current.WaterRaytracedReflections = enabled;
        WriteOneKey(contentRoot, "waterRaytracedReflections", enabled, "raytraced reflections will not be remembered");
    }

    public static void SaveSunMoonRays(string contentRoot, bool enabled)
    {
        Current.SunMoonRaysEnabled = enabled;
        WriteOneKey(contentRoot, "sunMoonRaysEnabled", enabled, "the sun and moon rays will not be remembered");
    }

    // A straight remembered toggle.
    public static void SaveFullscreen(string contentRoot, bool fullscreen)
    {
        Current.Fullscreen = fullscreen;
        WriteOneKey(contentRoot, "fullscreen", fullscreen,
            "fullscreen will not be remembered");
    }

    // The window's position and size on close, and maximized as well, so the game reopens
    // as the player left it. Window is its own sub-object here, not flat keys like the rest.
    public static void SaveWindow(string contentRoot, SavedWindow window)
    {
        Current.Window = window;
        // The record is serialised with the same camel case options, so its fields land as x, y,
        // width, height and maximized.
        WriteOneKey(contentRoot, "window", JsonSerializer.SerializeToNode(window, Json),
            "the window's size will not be remembered");
    }

    // Read the file that is there, change one element of it, and write it
    // back. Constructing a GraphicsConfig and serialising that back would do
    // the same job, but nothing else in the file would survive it: every
    // tunable the panel does not happen to carry would default out.
    //
    // Written through a second file and then swapped in, so that a game
    // closed in the middle of the write does not leave a file the next
    // launch cannot read.
    private static void WriteOneKey(string contentRoot, string key, System.Text.Json.Nodes.JsonNode value, string cost)
    {
        string path = FileIn(contentRoot);
        string staged = WritingFileIn(contentRoot);

        try
        {
            // A file holding only "null" parses to null, and is rebuilt from defaults just as a
            // missing file would be.
            System.Text.Json.Nodes.JsonNode? doc = null;
            if (File.Exists(path))
                doc = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(path));
            // The ! is there because SerializeToNode is declared nullable. A file whose root is
            // not an object throws on the indexer below and ends up in the catch.
            doc ??= JsonSerializer.SerializeToNode(new GraphicsConfig(), Json);

            doc![key] = value;
            // The full document is written to the staged file first; the real file is only touched
            // by the swap below.
            File.WriteAllText(staged, doc.ToJsonString(Json));

            if (File.Exists(path))
                // Replace rather than delete-then-move: an interruption in
                // between the two would leave no file at all.
                File.Replace(staged, path, null);
            else
                File.Move(staged, path);
        }
        catch (Exception error)
        {
            // A failed save is only logged and never thrown. The setting in memory has already
            // changed, so it lasts until the game closes but is not on disk.
            Console.WriteLine("graphics.json could not be written, " + cost + ": " + error.Message);
            try
            {
                // A staged file left behind would only be overwritten by the next save. It is
                // removed here, and a failure to remove it is ignored.
                if (File.Exists(staged))
                    File.Delete(staged);
            }
            catch (Exception) { }
        }
    }

    // Puts the given settings in place and hands back the ones they replaced.
    public static GraphicsConfig Swap(GraphicsConfig config)
    {
        // No check or lock is taken here. Whoever swaps is expected to hand back the previous
        // settings later.
        var previous = Current;
        Current = config;
        return previous;
    }
}
