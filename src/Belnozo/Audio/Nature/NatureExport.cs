/*
 * Renders the synthesised calls, ambient beds and gallery scenes to 16-bit PCM WAV files at
 * NatureDsp.Rate. Write chooses the groups and filters them by name, renders each item to float
 * samples and passes them to WriteWav. Beds come from the Beds factory list and are pulled through
 * RenderBed in fixed blocks. Scenes go through NatureScenes.Render against a SceneWorld that
 * answers terrain and water questions from a few plain fields and counts each question it is
 * asked.
 */
using System.Numerics;
using Belnozo.Core;
using Belnozo.World;

namespace Belnozo.Audio.Nature;

/// <summary>
/// Renders the library to WAV files: calls, beds and test scenes.
/// </summary>
/// <remarks>
/// 45 seconds for a bed, 40 for a scene.
/// </remarks>
public static class NatureExport
{
    public const int BedSeconds = 45;
    public const int SceneSeconds = 40;

    /// <summary>
    /// `only` is a case-insensitive substring match on the full file stem, so "frog" keeps
    /// bed_frogs_Marsh, and null keeps everything. The returned list holds bare file names, not
    /// paths.
    /// </summary>
    public static List<string> Write(string folder, string what = "scenes", string? only = null)
    {
        bool Wanted(string name) =>
            only is null || name.Contains(only, StringComparison.OrdinalIgnoreCase);

        // The group is lowered before the check, so "Beds" works, and an unknown group throws
        // before any folder is created.
        what = what.ToLowerInvariant();
        if (what is not ("scenes" or "calls" or "beds" or "all"))
            throw new ArgumentException($"'{what}' is not scenes, calls, beds or all.", nameof(what));

        Directory.CreateDirectory(folder);
        var files = new List<string>();

        if (what is "calls" or "all")
            foreach (var family in NatureCalls.All)
                for (var i = 0; i < family.Variants; i++)
                {
                    var name = $"call_{family.Name}_{i + 1}";
                    if (!Wanted(name)) continue;
                    WriteWav(Path.Combine(folder, name + ".wav"), NatureCalls.Make(family, i), null);
                    files.Add(name + ".wav");
                }

        if (what is "beds" or "all")
            foreach (var (name, make, intensity) in Beds())
            {
                var full = "bed_" + name;
                if (!Wanted(full)) continue;
                var (left, right) = RenderBed(make(), intensity, BedSeconds);
                WriteWav(Path.Combine(folder, full + ".wav"), left, right);
                files.Add(full + ".wav");
            }

        if (what is "scenes" or "all")
            foreach (var scene in NatureScenes.Gallery())
            {
                var name = "scene_" + scene.Name;
                if (!Wanted(name)) continue;
                // Every scene renders with the default nature volume and the same seed.
                var (left, right, _) = NatureScenes.Render(scene, SceneSeconds,
                    new AudioConfig().NatureVolume, 0x5CE7EUL);
                WriteWav(Path.Combine(folder, name + ".wav"), left, right);
                files.Add(name + ".wav");
            }

        return files;
    }

    /// <summary>
    /// Each entry holds a factory, so every render starts from a newly built bed. Every breeze
    /// voice appears twice with the same seed: once at intensity 0 and once at 0.5 as its _aloft
    /// file.
    /// </summary>
    internal static IEnumerable<(string Name, Func<NatureBed> Make, float Intensity)> Beds()
    {
        yield return ("stream_gentle", () => new StreamBed(0xB0B1), 0.3f);
        yield return ("stream_waterfall", () => new StreamBed(0xB0B2), 1.0f);
        yield return ("surf_distant", () => new SurfBed(SurfVoice.Sea, 0xB0B3), 0.4f);
        yield return ("surf_storm", () => new SurfBed(SurfVoice.Sea, 0xB0B4), 1.0f);
        yield return ("lapping", () => new SurfBed(SurfVoice.Lap, 0xB0B5), 0.4f);
        foreach (var voice in new BreezeVoice[] {
            BreezeVoice.Grass, BreezeVoice.Leaves, BreezeVoice.Sea, BreezeVoice.Dry,
            BreezeVoice.Faint, BreezeVoice.High, BreezeVoice.Cold, BreezeVoice.Gale,
            BreezeVoice.Fins, BreezeVoice.Still, BreezeVoice.DeadGrass, BreezeVoice.Updraft,
            BreezeVoice.Hollow, BreezeVoice.OpenAir, BreezeVoice.Glassy,
        })
        {
            yield return ("breeze_" + voice.Name, () => new BreezeBed(voice, 0xB0C0), 0.0f);
            yield return ("breeze_" + voice.Name + "_aloft", () => new BreezeBed(voice, 0xB0C0), 0.5f);
        }
        foreach (var voice in new CricketVoice[] {
            CricketVoice.Field, CricketVoice.Woodland, CricketVoice.Desert, CricketVoice.Sparse,
        }) yield return ("crickets_" + voice.Name, () => new CricketsBed(voice, 0xB0D0), 0.5f);
        foreach (var voice in new FrogVoice[] {
            FrogVoice.Marsh, FrogVoice.MarshDay, FrogVoice.Riverbank,
        }) yield return ("frogs_" + voice.Name, () => new FrogsBed(voice, 0xB0E0), 0.5f);
        yield return ("earth_rumble", () => new RumbleBed(0xB0F1), 0.5f);
        yield return ("crystal_hum", () => new CrystalHumBed(0xB0F2), 0.5f);
    }

    /// <summary>
    /// Fills reused 4096-sample scratch buffers and copies only the n samples written. For a
    /// 45-second bed, 1,984,500 samples make 484 full blocks and a final block of 2,036.
    /// </summary>
    internal static (float[] Left, float[] Right) RenderBed(
        NatureBed bed, float intensity, int seconds)
    {
        var count = seconds * NatureDsp.Rate;
        var left = new float[count];
        var right = new float[count];
        const int Block = 4096;
        var l = new float[Block];
        var r = new float[Block];
        for (var done = 0; done < count; done += Block)
        {
            var n = Math.Min(Block, count - done);
            bed.Render(l, r, n, intensity);
            Array.Copy(l, 0, left, done, n);
            Array.Copy(r, 0, right, done, n);
        }
        return (left, right);
    }

    /// <summary>
    /// Writes a 44-byte PCM header, then the samples, interleaved left then right for each frame in
    /// stereo. right must be at least as long as left. For 45 seconds of stereo, data is 1,984,500
    /// × 2 × 2 = 7,938,000 bytes, and the RIFF size is 36 more.
    /// </summary>
    internal static void WriteWav(string path, float[] left, float[]? right)
    {
        var channels = right is null ? 1 : 2;
        var frames = left.Length;
        var data = frames * channels * 2;
        using var stream = File.Create(path);
        using var w = new BinaryWriter(stream);
        w.Write("RIFF"u8); w.Write(36 + data); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16);
        w.Write((short)1); w.Write((short)channels);
        w.Write(NatureDsp.Rate); w.Write(NatureDsp.Rate * channels * 2);
        w.Write((short)(channels * 2)); w.Write((short)16);
        w.Write("data"u8); w.Write(data);
        for (var i = 0; i < frames; i++)
        {
            // Clamping and truncation toward zero make full scale ±32767, so -32768 is never
            // written.
            w.Write((short)(Math.Clamp(left[i], -1, 1) * 32767));
            if (right is not null)
                w.Write((short)(Math.Clamp(right[i], -1, 1) * 32767));
        }
    }

}

/// <summary>
/// A stand-in world that answers what a bed or call asks its surroundings,
/// so a scene can be rendered without a window or a generated world.
/// </summary>
public sealed class SceneWorld : INatureWorld
{
    /// <summary>
    /// WaterEdge reports water farther than Sight as infinitely far. GroundHeight returns Ground
    /// everywhere.
    /// </summary>
    public const float Sight = 48f;
    public const int Ground = 100;

    /// <summary>
    /// Beyond applies from BorderX eastward. Each nullable field below turns its feature off when
    /// it is null.
    /// </summary>
    public Biome Biome = Biome.Plains;
    public Biome Beyond = Biome.WickedPlains;

    public int? BorderX;
    public int? RiverX;
    public bool Falls;
    public int? LakeX;
    public int? SeaX;
    public int? IsletRadius;

    public int Questions { get; private set; }

    /// <summary>
    /// The order gives the sea priority over the islet and both over the border. With SeaX 200 and
    /// BorderX 100, wx 250 is Ocean and wx 150 is Beyond. With IsletRadius 10, wx 8 and wz 8 give
    /// 128 &gt; 100, which is Ocean.
    /// </summary>
    public Biome BiomeAt(int wx, int wz)
    {
        Questions++;
        if (SeaX is { } sea && wx >= sea) return Biome.Ocean;
        if (IsletRadius is { } q && wx * wx + wz * wz > q * q)
            return Biome.Ocean;
        if (BorderX is { } border && wx >= border) return Beyond;
        return Biome;
    }

    /// <summary>
    /// Distances turn negative inside water, and the river is measured from its 6-block half-width.
    /// With RiverX 0, wx 30 gives 24 and wx 2 gives -4.
    /// </summary>
    public float WaterEdge(int wx, int wz)
    {
        Questions++;
        var distance = float.PositiveInfinity;
        if (RiverX is { } river)
            distance = MathF.Min(distance, MathF.Abs(wx - river) - 6f);
        if (LakeX is { } lake)
            distance = MathF.Min(distance, lake - wx);
        return distance > Sight ? float.PositiveInfinity : distance;
    }

    public bool IsRiver(int wx, int wz)
    {
        Questions++;
        return RiverX is { } r && Math.Abs(wx - r) <= 6 && !IsLake(wx, wz);
    }

    public bool IsLake(int wx, int wz)
    {
        Questions++;
        return LakeX is { } l && wx >= l;
    }

    /// <summary>
    /// Nested queries also bump Questions, so one call on a river cell adds four. With Falls, the
    /// surface drops 5 for every 12 blocks of z: wz 25 gives 98 - 2 × 5 = 88, and wz -1 gives 103.
    /// </summary>
    public int WaterSurface(int wx, int wz)
    {
        Questions++;
        if (IsLake(wx, wz)) return 98;
        if (!IsRiver(wx, wz)) return -1;
        return Falls ? 98 - (int)MathF.Floor(wz / 12f) * 5 : 98;
    }

    public bool FallWithin(int wx, int wz, float radius)
    {
        Questions++;
        return Falls && RiverX is { } r && MathF.Abs(wx - r) <= radius;
    }

    public int GroundHeight(int wx, int wz)
    {
        Questions++;
        return Ground;
    }

    public int IsleTop(int wx, int wz)
    {
        Questions++;
        return Isle;
    }
    public int Isle = -1;
    public bool Ready { get; set; } = true;
}

/// <summary>
/// A place, a time of day and a weather, written down — one scene to render.
/// </summary>
public sealed record NatureScene(
    string Name,
    SceneWorld World,
    float TimeOfDay,
    WeatherKind Weather = WeatherKind.Clear,
    float WeatherStrength = 0f,
    float Shelter = 0f,
    bool Underground = false,
    float ListenerX = 0f,
    float ListenerZ = 0f,
    float Yaw = 0f,
    float Rise = 3.4f);
