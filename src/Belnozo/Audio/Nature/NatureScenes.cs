using System.Collections.Generic;
using System.Numerics;
using Belnozo.Core;
using Belnozo.World;

namespace Belnozo.Audio.Nature;

/// <summary>
/// Canonical outdoor listens — the things a change to the keeper, the mix or the
/// synthesis is heard against, made scriptable.
///
/// A scene names what the listener stands in (time of day, weather, and how
/// sheltered they are), the world around them as a <see cref="SceneWorld"/>
/// (biome, water, a troubled border, the isles) and where they are. Everything
/// else is the keeper and the mix as they are running, which is the point: this
/// is how an audible change to either of them is judged.
///
/// Each scene renders the same way every time, from a fixed seed.
/// </summary>
public static class NatureScenes
{
    /// <summary>Early morning, just past sunrise.</summary>
    public const float Dawn = 0.27f;
    /// <summary>Noon.</summary>
    public const float Noon = 0.50f;
    /// <summary>Dusk.</summary>
    public const float Dusk = 0.73f;
    /// <summary>Midnight.</summary>
    public const float Midnight = 0f;

    /// <summary>
    /// The library a scene is judged against. Built on first use and kept, so
    /// every scene in a gallery hears the same one.
    /// </summary>
    static NatureCallLibrary? _shared;

    /// <summary>
    /// A scene's mix, rendered to <paramref name="seconds"/> of stereo audio by
    /// driving the keeper in 50 ms steps.
    ///
    /// The calls heard are returned with the family and where each came from.
    /// </summary>
    public static (float[] Left, float[] Right, List<(string Family, Vector3 Source)> Calls) Render(
        NatureScene scene,
        int seconds,
        float volume = 0.8f,
        ulong seed = 380542UL)
        => Render(scene, seconds, SharedLibrary, volume, seed);

    /// <inheritdoc cref="Render(NatureScene,int,float,ulong)"/>
    /// <remarks>
    /// A library to judge it against instead of the one every other scene hears.
    /// </remarks>
    internal static (float[] Left, float[] Right, List<(string Family, Vector3 Source)> Calls) Render(
        NatureScene scene, int seconds, NatureCallLibrary library, float volume, ulong seed)
    {
        // The stage takes the seed as given and the keeper a mixed form of it, so the two do not
        // draw the same random sequence while both stay fixed per seed.
        var stage = new NatureStage(seed) { Volume = volume };
        stage.UseLibrary(library);
        var keeper = new NatureKeeper(stage, scene.World, seed ^ 0xD1CEul);

        var calls = new List<(string, Vector3)>();
        // The handler only records the family and position; the other two arguments are not used.
        keeper.Called += (family, at, _, _) => calls.Add((family, at));

        // At 44100 Hz, 2205 frames is 50 ms; the keeper is advanced by that much before each read.
        const int Block = 2205; // 50 ms
        // Output length is whole seconds at 44100 Hz, so 3 seconds gives 132300 frames per
        // channel.
        int total = seconds * 44100;
        var left = new float[total];
        var right = new float[total];
        // Interleaved stereo: each frame is a left sample then a right one, so one block needs
        // twice its frame count.
        var inter = new float[Block * 2];
        // This is 0 at time 0.25 and 0.75, 1 at noon and -1 at midnight.
        float seaward = MathF.Sin((scene.TimeOfDay - 0.25f) * MathF.Tau);
        // The ear stands at height 100, moved by the scene's rise, so a negative rise puts it
        // below that level.
        var ear = new Vector3(scene.ListenerX, 100f + scene.Rise, scene.ListenerZ);
        for (int at = 0; at < total; at += Block)
        {
            keeper.Update(Block / 44100f, new NatureMoment(
                ear, scene.Yaw, scene.TimeOfDay, seaward,
                scene.Weather, scene.WeatherStrength, scene.Shelter, scene.Underground));
            // A whole block is always read so the stage advances by exactly the time the keeper
            // was stepped.
            stage.Read(inter, 0, Block * 2);
            // The last block can run past the end when the length is not a multiple of 2205; only
            // the frames that fit are copied.
            int n = Math.Min(Block, total - at);
            for (int i = 0; i < n; i++)
            {
                left[at + i] = inter[2 * i];
                right[at + i] = inter[2 * i + 1];
            }
        }
        return (left, right, calls);
    }

    /// <summary>The one library every scene is judged against, built once.</summary>
    internal static NatureCallLibrary SharedLibrary => _shared ??= NatureCallLibrary.MakeAll();

    /// <summary>A world with only the biome set.</summary>
    internal static SceneWorld Only(Biome biome) => new() { Biome = biome };

    /// <summary>The whole gallery, in the order it is lined up and read.</summary>
    public static IEnumerable<NatureScene> Gallery()
    {
        // Order matters: the gallery is lined up and read in this order, so new scenes go where
        // they belong in the listening sequence.
        yield return new NatureScene("plains_dawn", Only(Biome.Plains), Dawn);
        yield return new NatureScene("plains_noon", Only(Biome.Plains), Noon);
        yield return new NatureScene("plains_night", Only(Biome.Plains), Midnight);
        yield return new NatureScene("plains_rain", Only(Biome.Plains), Noon, Weather: WeatherKind.LightRain, WeatherStrength: 1f);
        yield return new NatureScene("plains_indoors", Only(Biome.Plains), Noon, Shelter: 1f);

        yield return new NatureScene("forest_dawn", Only(Biome.Forest), Dawn);
        yield return new NatureScene("forest_night", Only(Biome.Forest), Midnight);

        // The beach scenes put the sea at x = 30 to give the surf a side and distance relative to
        // the listener.
        yield return new NatureScene("beach_day", new SceneWorld { Biome = Biome.Beach, SeaX = 30 }, Noon);
        yield return new NatureScene("beach_night", new SceneWorld { Biome = Biome.Beach, SeaX = 30 }, Midnight);
        yield return new NatureScene("ocean", Only(Biome.Ocean), Noon);

        yield return new NatureScene("desert_noon", Only(Biome.Desert), Noon);
        yield return new NatureScene("desert_night", Only(Biome.Desert), Midnight);
        yield return new NatureScene("mountains_day", Only(Biome.Mountains), Noon);
        yield return new NatureScene("tundra_day", Only(Biome.Tundra), Noon);

        yield return new NatureScene("mega_mountains", Only(Biome.MegaMountains), Noon);
        yield return new NatureScene("river_plains_day", new SceneWorld { Biome = Biome.Plains, RiverX = -14 }, Noon);
        yield return new NatureScene("river_plains_night", new SceneWorld { Biome = Biome.Plains, RiverX = -14 }, Midnight);
        yield return new NatureScene("river_waterfall", new SceneWorld { Biome = Biome.Forest, RiverX = -10, Falls = true }, Noon);

        yield return new NatureScene("wicked_plains_day", Only(Biome.WickedPlains), Noon);
        yield return new NatureScene("wicked_plains_night", Only(Biome.WickedPlains), Midnight);
        // The border sits at x = 10 with the wicked plains beyond, so the listener hears the
        // troubled land from across it.
        yield return new NatureScene("border_plains_wicked", new SceneWorld { Biome = Biome.Plains, BorderX = 10, Beyond = Biome.WickedPlains }, Noon);

        yield return new NatureScene("sporewood", Only(Biome.Sporewood), Noon);
        yield return new NatureScene("scourlands", Only(Biome.Scourlands), Noon);
        yield return new NatureScene("whitepan", Only(Biome.Whitepan), Noon);
        yield return new NatureScene("glasswaste", Only(Biome.Glasswaste), Noon);
        yield return new NatureScene("ashpeaks", Only(Biome.Ashpeaks), Noon);
        yield return new NatureScene("rimefall", Only(Biome.Rimefall), Noon);
        yield return new NatureScene("stormcrown", Only(Biome.Stormcrown), Noon);
        yield return new NatureScene("shallows_day", Only(Biome.Shallows), Noon);
        yield return new NatureScene("shallows_night", Only(Biome.Shallows), Midnight);
        yield return new NatureScene("hollows_dusk", Only(Biome.Hollows), Dusk);

        // The two island scenes differ only in the isle value, 100 versus 190.
        yield return new NatureScene("floating_islands", new SceneWorld { Biome = Biome.Plains, Isle = 100 }, Dawn);
        yield return new NatureScene("under_an_island", new SceneWorld { Biome = Biome.Plains, Isle = 190 }, Dawn);

        // Full shelter combined with a rise of -30 places the ear 30 below the usual height.
        yield return new NatureScene("plains_cave", Only(Biome.Plains), Noon, Shelter: 1f, Rise: -30f);
    }
}
