using System.Reflection;

namespace Belnozo.World;

/// <summary>
/// The probe world builder: the generator a probe asks for. Default is the
/// terraced landform with the drainage network rivers. --rivers none takes the
/// river cut off (the bare landform), --rivers network draws it explicitly, and
/// --rivers legacy is refused as unsupported.
///
/// This one object owns the probes' terrain vocabulary so every probe measures
/// the same shaped world: Height / Biome / IsRiver for the world the player
/// walks, and the landform screens the geology probes need.
/// </summary>
public sealed class ProbeTerrain
{
    /// <summary>The world's default landform.</summary>
    public const ProbeLandform WorldLandform = ProbeLandform.Terraced;

    public const ProbeRivers WorldRivers = ProbeRivers.Network;

    private readonly Noise _continent;
    private readonly float _mountainLo;
    private readonly float _mountainHi;
    private readonly Func<int, int, float> _rangeWall;
    private readonly Func<int, float, float, int, int, Biome> _classify;

    /// <summary>The generator under measurement.</summary>
    public TerrainGenerator Generator { get; }

    public ProbeOptions Options { get; }
    public int Seed => Generator.Seed;

    private ProbeTerrain(TerrainGenerator generator, ProbeOptions options)
    {
        Generator = generator;
        Options = options;
        // The range wall, classifier and mountain band are private to TerrainGenerator, so they
        // are bound by reflection; a renamed or retyped member fails here at construction rather
        // than midway through a probe.
        Type kit = typeof(TerrainGenerator);
        _rangeWall = (kit.GetMethod("RangeWall", BindingFlags.NonPublic | BindingFlags.Instance,
                          null, new[] { typeof(int), typeof(int) }, null)
                      ?? throw new InvalidOperationException(
                          "probe kit: TerrainGenerator.RangeWall(int, int) not found - update ProbeTerrain"))
            .CreateDelegate<Func<int, int, float>>(generator);
        _classify = (kit.GetMethod("ClassifyBiome", BindingFlags.NonPublic | BindingFlags.Instance,
                          null, new[] { typeof(int), typeof(float), typeof(float), typeof(int), typeof(int) }, null)
                     ?? throw new InvalidOperationException(
                         "probe kit: TerrainGenerator.ClassifyBiome(int, float, float, int, int) not found - update ProbeTerrain"))
            .CreateDelegate<Func<int, float, float, int, int, Biome>>(generator);
        // GetRawConstantValue only works on const fields, so MountainLo and MountainHi must stay
        // const floats for this cast to succeed.
        _mountainLo = (float)(kit.GetField("MountainLo", BindingFlags.NonPublic | BindingFlags.Static)
                              ?.GetRawConstantValue()
                              ?? throw new InvalidOperationException(
                                  "probe kit: TerrainGenerator.MountainLo not found - update ProbeTerrain"));
        _mountainHi = (float)(kit.GetField("MountainHi", BindingFlags.NonPublic | BindingFlags.Static)
                              ?.GetRawConstantValue()
                              ?? throw new InvalidOperationException(
                                  "probe kit: TerrainGenerator.MountainHi not found - update ProbeTerrain"));
        // Seed + 1 is taken to match the generator's continent noise; if the generator seeds it
        // differently, MountainMask drifts from the world.
        _continent = new Noise(generator.Seed + 1);

        // With rivers off the local classifier stands in for NaturalBiome,
        // so it must first be proven to agree with it.
        if (options.Rivers == ProbeRivers.None) ProveClassification();
    }

    /// <summary>Build the world a probe asked for; throws
    /// <see cref="ProbeUnsupportedException"/> for options that cannot be measured.</summary>
    public static ProbeTerrain Create(int seed, ProbeOptions options)
    {
        // Unsupported options are refused before any generator is built.
        string problem = options.Unsupported();
        if (problem != null) throw new ProbeUnsupportedException(problem);
        LandformKind kind = options.Landform == ProbeLandform.Terraced
            ? LandformKind.Terraced
            : LandformKind.Legacy;
        TerrainGenerator generator = new TerrainGenerator(seed, kind);
        // Guards against the generator quietly building a different landform than asked, which
        // would make every measurement describe the wrong world.
        if (generator.Landform != kind)
            throw new ProbeUnsupportedException(
                $"the generator built {generator.Landform} where --landform asked for {kind}");
        return new ProbeTerrain(generator, options);
    }

    /// <summary>The bare landform surface at (x, z).</summary>
    public static int Landform(TerrainGenerator generator, int x, int z) => generator.NaturalHeightNoChasm(x, z);

    /// <summary>The landform surface at (x, z).</summary>
    public int LandformHeight(int x, int z) => Landform(Generator, x, z);

    /// <summary>The world's surface at (x, z): the drainage network cutting the
    /// landform with rivers on, the landform bare with them off.</summary>
    public int Height(int x, int z) =>
        Options.Rivers != ProbeRivers.None ? Generator.NaturalHeight(x, z) : Landform(Generator, x, z);

    /// <summary>The world's biome at (x, z) - rivers and shore cuts included
    /// when rivers are on. With rivers off this is the landform classifier,
    /// proven equal to <see cref="TerrainGenerator.NaturalBiome"/> in the
    /// constructor.</summary>
    public Biome Biome(int x, int z) =>
        Options.Rivers != ProbeRivers.None ? Generator.NaturalBiome(x, z) : ClassifyLandform(x, z);

    /// <summary>True where the world's river floor is standing water, per the
    /// options; always false with rivers off.</summary>
    public bool IsRiver(int x, int z) => Options.Rivers != ProbeRivers.None && Generator.IsRiver(x, z);

    /// <summary>The biome the generator's classifier gives the bare landform
    /// surface at (x, z).</summary>
    public Biome ClassifyLandform(int x, int z) =>
        _classify(Landform(Generator, x, z), Generator.GetTemperature(x, z), Generator.GetHumidity(x, z), x, z);

    /// <summary>
    /// Proves the local classifier against NaturalBiome on random dry columns
    /// whose snapshot height matches the bare landform.
    /// </summary>
    private void ProveClassification()
    {
        // A fixed seed makes the proof visit the same columns every run, so a failure can be
        // reproduced.
        Random stretch = new Random(20260917);
        int proven = 0;
        for (int n = 0; n < 4000; n++)
        {
            int x = stretch.Next(-40000, 40001);
            int z = stretch.Next(-40000, 40001);
            // Only dry columns whose snapshot height equals the bare landform can be compared,
            // since elsewhere NaturalBiome sees river or shore cuts the landform classifier never
            // does.
            if (Generator.IsRiver(x, z) || Generator.ClassifyHeight(x, z, WorldRings.Snapshot) != Landform(Generator, x, z)) continue;
            proven++;
            Biome would = Generator.NaturalBiome(x, z);
            Biome classed = ClassifyLandform(x, z);
            if (classed != would)
                throw new InvalidOperationException(
                    $"probe kit: the classifier bound for --rivers none gave {classed} at ({x},{z}) where NaturalBiome gives {would} - update ProbeTerrain");
        }
        // Requires at least 1,000 of the 4,000 samples to count, so a proof that skipped nearly
        // every column is not taken as agreement.
        if (proven < 1_000)
            throw new InvalidOperationException(
                $"probe kit: only {proven} dry columns to prove the classifier on");
    }

    /// <summary>The mountain mask at a world column: the continent noise
    /// crossing its mountain band, combined with the range wall.</summary>
    public float MountainMask(int wx, int wz)
    {
        // Halving world coordinates and dividing by 3072 gives one noise unit every 6144 blocks.
        float px = wx * 0.5f;
        float pz = wz * 0.5f;
        float continent = _continent.Fbm2(px / 3072f, pz / 3072f, 4, 2f, 0.5f);
        // The larger of the continent's mountain band and the range wall wins, so either alone can
        // raise mountains.
        return MathF.Max(Smoothstep(_mountainLo, _mountainHi, continent), _rangeWall(wx, wz));
    }

    /// <summary>The range wall at a world column.</summary>
    public float RangeWall(int wx, int wz) => _rangeWall(wx, wz);

    /// <summary>How close a column is to a climate seam - 0 well inside a
    /// climate, 1 at a boundary - from the climate parameters rather than the
    /// printed biome. The nearest of the humidity, desert, badlands and desert
    /// landform crossings gives the reading.</summary>
    public float SeamClimate(int wx, int wz)
    {
        float t = Generator.GetTemperature(wx, wz);
        float h = Generator.GetHumidity(wx, wz);
        Generator.Corruption.DesertLandform(wx, wz, t, h, out float wet, out float dry);
        // Each ramp is 0 on one side of a climate crossing and 1 on the other.
        float humidity = Smoothstep(0.1f, 0.22f, h);
        float wetness = Smoothstep(0.24f, 0.36f, t)
            * (1f - Smoothstep(-0.18f, -0.06f, h));
        float warmth = 1f - Smoothstep(-0.34f, -0.22f, t);
        // 4s(1 - s) peaks at 1 when s is 0.5, mid-crossing, and falls to 0 at either end; for s =
        // 0.25 it gives 0.75. The largest crossing wins.
        return MathF.Max(
            4f * humidity * (1f - humidity),
            MathF.Max(4f * wetness * (1f - wetness),
                MathF.Max(4f * warmth * (1f - warmth), MathF.Max(4f * dry * (1f - dry), 4f * wet * (1f - wet)))));
    }

    /// <summary>The ramp band at (wx, wz) on the terraced landform, null on legacy.</summary>
    public float? Ramp(int wx, int wz) =>
        Options.Landform == ProbeLandform.Terraced ? Generator.LandformAt(wx, wz).Ramp : null;

    /// <summary>GLSL smoothstep.</summary>
    public static float Smoothstep(float edge0, float edge1, float x)
    {
        // Equal edges divide by zero; a NaN survives the clamp, so the result is NaN.
        float y = Math.Clamp((x - edge0) / (edge1 - edge0), 0f, 1f);
        return y * y * (3f - 2f * y);
    }

    /// <summary>The probe header: the command line, then the options, the
    /// processor count and the time of the run.</summary>
    public static void PrintHeader(string[] args, ProbeOptions options)
    {
        Console.WriteLine("command: Belnozo " + string.Join(' ', args));
        Console.WriteLine($"probe: {options.Describe()}; {Environment.ProcessorCount} logical processors; {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
    }
}

/// <summary>A measurement that cannot be made is a run that does not run.</summary>
public sealed class ProbeUnsupportedException : Exception
{
    public ProbeUnsupportedException(string message) : base(message) { }
}

/// <summary>
/// The probes' shared terrain options. Default is the world: the terraced
/// landform with the drainage-network rivers.
/// </summary>
public sealed record ProbeOptions(ProbeLandform Landform, ProbeRivers Rivers, bool LandformGiven, bool RiversGiven)
{
    /// <summary>The world's options: terraced landform, drainage-network rivers.</summary>
    public static ProbeOptions World => new ProbeOptions(ProbeLandform.Terraced, ProbeRivers.Network, false, false);

    /// <summary>
    /// Split the command line's switches out. Switches may sit anywhere after
    /// the mode word (the probes read positional arguments). On a bad value
    /// <paramref name="error"/> is set.
    /// </summary>
    public static bool Split(string[] args, out string[] positional, out ProbeOptions options, out string error)
    {
        List<string> rest = new List<string>();
        ProbeLandform landform = ProbeLandform.Terraced;   // the world defaults
        ProbeRivers rivers = ProbeRivers.Network;
        bool landformGiven = false;
        bool riversGiven = false;
        error = null;
        for (int i = 0; i < args.Length; i++)
        {
            string arg = args[i];
            string name = null, value = null;
            // The last matching spelling wins; with the space form the value is the following
            // argument, even one that starts with dashes.
            foreach (string known in new[] { "--landform", "--rivers" })
            {
                if (arg == known)
                {
                    name = known;
                    // Consumes the next argument as the value, so it is not also read as
                    // positional.
                    value = i + 1 < args.Length ? args[++i] : null;
                }
                else if (arg.StartsWith(known + "=", StringComparison.Ordinal))
                {
                    name = known;
                    value = arg.Substring(known.Length + 1);
                }
            }
            if (name == null) { rest.Add(arg); continue; }
            // A trailing switch or an empty "--rivers=" is an error, not a fallback to the
            // default.
            if (string.IsNullOrEmpty(value)) { error = name + " needs a value"; break; }
            if (name == "--landform")
            {
                if (!TryName(value, out ProbeLandform parsed)) { error = "--landform " + value + ": expected legacy or terraced"; break; }
                landform = parsed;
                landformGiven = true;
            }
            else
            {
                if (!TryName(value, out ProbeRivers parsed)) { error = "--rivers " + value + ": expected legacy, none or network"; break; }
                rivers = parsed;
                riversGiven = true;
            }
        }
        // On error the loop stops early, so positional and options hold only what was read before
        // the bad switch.
        positional = rest.ToArray();
        options = new ProbeOptions(landform, rivers, landformGiven, riversGiven);
        return error == null;
    }

    /// <summary>
    /// IsDefined rejects values outside the enum, and the int check rejects numerals such as "1"
    /// that TryParse would accept as a member.
    /// </summary>
    private static bool TryName<T>(string value, out T parsed) where T : struct, Enum =>
        // Named only: a numeral is not a landform, whatever the enum would take.
        Enum.TryParse(value, true, out parsed) && Enum.IsDefined(parsed) && !int.TryParse(value, out _);

    /// <summary>The reason the options cannot be measured, or null: --rivers
    /// legacy is refused with a pointer to the measurements that do run.</summary>
    public string Unsupported()
    {
        // Legacy still parses so it can be refused with this explanation rather than an
        // unknown-value error.
        if (Rivers == ProbeRivers.Legacy)
            return "--rivers legacy asked for the noise-field rivers, which WP-W3"
                + " replaced with the drainage network (docs/terrain-v2-design.md"
                + " sections 3, 10.2): the world draws the network - measure it with"
                + " --rivers network (the default) or the bare landform with --rivers none";
        return null;
    }

    /// <summary>The options in the report's own words: defaults are marked as
    /// world defaults.</summary>
    public string Describe() => $"landform {Landform.ToString().ToLowerInvariant()}{(LandformGiven ? "" : " (world default)")}, " +
                                $"rivers {Rivers.ToString().ToLowerInvariant()}{(RiversGiven ? "" : " (world default)")}";
}
