using System.Numerics;
using System.Text.RegularExpressions;
using Belnozo.Audio;
using Belnozo.Core;
using Belnozo.Entities;
using Belnozo.Rendering;
using Belnozo.World.Lightning;

namespace Belnozo.World;

/// <summary>
/// The weather checks on rooms, roofs and walls round a head, on the lightning, and on the flash
/// and drift limits the weather file may not loosen.
/// </summary>
public static partial class WeatherSelfTest
{
    /// <summary>A rolled condition the ground under the player cannot host steps down its own
    /// ladder in place, and the time it had left goes with it.</summary>
    private static bool AConditionDemotesUntilTheStoneIsGot()
    {
        foreach (var (kind, biome, height, fallsTo) in new[]
                 {
                     (WeatherKind.Tornado, Biome.Mountains, 200, WeatherKind.Storm),
                     (WeatherKind.Blizzard, Biome.Plains, 64, WeatherKind.LightRain),
                 })
        {
            if (WeatherGates.CanHost(kind, biome, height))
            { Console.WriteLine($"    {biome} at {height} hosts a {kind}, so nothing here demotes"); return false; }
            var site = Site(biome, height, 0.5f, WeatherClock.NeutralDial, _ => 1);
            var clock = new WeatherClock(new Random(7));
            clock.Impose(kind, 1f, 1f, 120f, false);
            clock.Update(0.5f, site);
            if (clock.Current != fallsTo)
            { Console.WriteLine($"    a {kind} over {biome} at {height} became {clock.Current}; {fallsTo} was due"); return false; }
            if (MathF.Abs(clock.Remaining - 119.5f) > 0.001f)
            { Console.WriteLine($"    a {kind} demoted to {clock.Current} over {biome} kept {clock.Remaining:0.###} s of its 120 s, half a second on"); return false; }
            // Where the demoted kind may stand, it stays.
            clock.Update(0.5f, site);
            if (clock.Current != fallsTo || MathF.Abs(clock.Remaining - 119f) > 0.001f)
            { Console.WriteLine($"    the demoted {fallsTo} did not hold its time: {clock.Current} with {clock.Remaining:0.###} s"); return false; }
        }
        return true;
    }

    /// <summary>Every bolt leaves the cloud where it was aimed, comes down on its foot straight
    /// under it, only ever falls, and every kink stands inside the cone the kink allowance opens
    /// from the cloud.</summary>
    private static bool ALightningBoltReachesFromTheCloud()
    {
        var cfg = WeatherTuning.Current;
        float kink = WorldScale.ToVoxels(MathF.Max(0f, cfg.BoltKinkMetres));
        for (var seed = 0; seed < 200; seed++)
        {
            var top = new Vector3(seed * 3.5f, BoltShape.CloudY, -seed * 2.25f);
            float footY = 60 + seed % 40;
            var bolt = BoltShape.Build(seed, top, footY, cfg);
            var trunk = bolt.Trunk;
            if (trunk.Length < 3 || trunk[0] != top)
            { Console.WriteLine($"    bolt {seed} has {trunk.Length} points and leaves the cloud at {(trunk.Length > 0 ? trunk[0] : top)}, not {top}"); return false; }
            if (bolt.Foot != new Vector3(top.X, footY, top.Z))
            { Console.WriteLine($"    bolt {seed} comes down at {bolt.Foot}; its foot is {new Vector3(top.X, footY, top.Z)}"); return false; }
            for (var i = 1; i < trunk.Length; i++)
            {
                if (!(trunk[i].Y < trunk[i - 1].Y))
                { Console.WriteLine($"    bolt {seed} climbs from {trunk[i - 1].Y:0.0} to {trunk[i].Y:0.0} at point {i}"); return false; }
                float aside = Vector2.Distance(new Vector2(trunk[i].X, trunk[i].Z), new Vector2(top.X, top.Z));
                float cone = kink * MathF.Sqrt(2f) * i + 0.001f;
                if (aside > cone)
                { Console.WriteLine($"    bolt {seed} kinks {aside:0.00} voxels off its line at point {i}, outside the {cone:0.00} its cone allows there"); return false; }
            }
        }
        return true;
    }

    /// <summary>A lightning storm over a player in a dungeon strikes nothing, brightens nothing,
    /// and the thunder of a strike heard before going down is not waiting at the way out.</summary>
    private static bool DungeonsTakeNoLightning()
    {
        var recorder = new Recorder();
        var saved = Sfx.Override;
        Sfx.Override = recorder;
        try
        {
            var ground = new Ground(64) { PendingJobs = 0 };
            var keeper = new WeatherKeeper(ground, new Random(31), WeatherTerrain.Level(Biome.Plains, 64));
            var player = new Player { Position = new Vector3(0.5f, 65f, 0.5f) };
            keeper.Summon(WeatherKind.LightningStorm, player.Position, Vector3.UnitX);
            for (var i = 0; i < 60 * 60; i++)
                keeper.Update(1f / 60f, player, null, true, player.Position);
            if (keeper.StrikesMade > 0)
            { Console.WriteLine($"    a minute of lightning storm over a dungeon made {keeper.StrikesMade} strikes"); return false; }
            if (recorder.Count("thunder_crack") + recorder.Count("thunder_roll") > 0)
            { Console.WriteLine($"    a minute in a dungeon under a lightning storm played {recorder.Describe()}"); return false; }

            // A strike far off, heard before going down: its thunder is still on its way.
            keeper.OwnStrikes = false;
            keeper.StrikeAt(new Vector3(1200f, 65f, 0.5f), player.Position, 99);
            keeper.Update(1f / 60f, player, null, true, player.Position);
            if (keeper.LightGain != 1f || keeper.FogGain != 1f)
            { Console.WriteLine($"    a strike over a dungeon brightened the light {keeper.LightGain:0.00} and the fog {keeper.FogGain:0.00} underground"); return false; }
            recorder.Calls.Clear();
            for (var i = 0; i < 30 * 60; i++)
                keeper.Update(1f / 60f, player, null, false, player.Position);
            if (recorder.Count("thunder_crack") + recorder.Count("thunder_roll") > 0)
            { Console.WriteLine($"    coming up out of the dungeon the thunder of a strike from before was waiting: {recorder.Describe()}"); return false; }
        }
        finally
        {
            Sfx.Override = saved;
        }
        return true;
    }

    /// <summary>Leaves over a head let the rain through, but they still shade a burn and they still
    /// stop the older roof walk.</summary>
    private static bool ACanopyIsALidToEverythingButTheRain()
    {
        var canopy = RoofedGround(BlockType.LeavesOak, false);
        int top = SkyCover.ShelterCeiling(66);
        if (SkyCover.Probe(canopy, 0, 66, 0, top, Overhead.RoofsOnly) != Cover.Open)
        { Console.WriteLine("    the rain's own question read a canopy as a roof"); return false; }
        if (SkyCover.Probe(canopy, 0, 66, 0, top, Overhead.AnythingSolid) != Cover.Sheltered)
        { Console.WriteLine("    a canopy no longer shades a burn: anything solid overhead read it as open sky"); return false; }
        if (!SkyCover.Roofed(canopy, 0, 66, 0))
        { Console.WriteLine("    the older walk went up through a canopy as though it were open sky"); return false; }
        var lid = RoofedGround(BlockType.Plank, false);
        if (SkyCover.Probe(lid, 0, 66, 0, top, Overhead.RoofsOnly) != Cover.Sheltered)
        { Console.WriteLine("    a plank lid read open to the rain, so the canopy proves nothing"); return false; }
        return true;
    }

    /// <summary>A walled hall under a plate reads as a room whatever the height of the plate, and
    /// the drops stop at that plate.</summary>
    private static bool ARoofIsWhatMakesARoom()
    {
        var cfg = WeatherTuning.Current;
        var drops = new List<DrawnDrop>();
        foreach (var head in new[] { 66, 72, 80, 90 })
        {
            var hall = new Ground(64);
            WallPlate(hall, head, BlockType.Plaster);
            LayPlate(hall, head, BlockType.ShingleDark);
            if (!SkyCover.Inside(hall, 0, 66, 0))
            { Console.WriteLine($"    a walled hall under a roof at {head + 6} did not read as a room at the floor"); return false; }
            var roofs = new RoofCache();
            var camera = new Camera { Position = new Vector3(0.5f, 67.5f, 0.5f) };
            for (var i = 0; i < 240; i++)
            {
                drops.Clear();
                StrayDropsBelow(hall, roofs, drops, 0.05f * i, head + 6, camera, cfg);
            }
            var worst = 0;
            for (var i = 0; i < 60; i++)
            {
                drops.Clear();
                worst = Math.Max(worst, StrayDropsBelow(hall, roofs, drops, 12f + 0.05f * i, head + 6, camera, cfg));
            }
            if (worst > 0)
            { Console.WriteLine($"    under a roof at {head + 6}, settled, a second still let {worst} drops into the hall"); return false; }
        }
        return true;
    }

    /// <summary>The grade rises rung by rung: open sky, a lid on nothing, a lean-to, a hut with its
    /// door open, a shut hut; the open sky reads nothing and the shut hut everything.</summary>
    private static bool ARoofIsOfferedWhenTheWhereaboutsWeighHalfItsWeight()
    {
        var rungs = new (string Name, Ground Ground)[]
        {
            ("the open sky", new Ground(63)),
            ("a lid on nothing", Lid(63, 66, 6, 3)),
            ("a lean-to", LeanTo(63, 66, 6, 69)),
            ("a hut with its door open", Hut(63, 66, 6, 69, doorOpen: true)),
            ("a shut hut", Hut(63, 66, 6, 69, doorOpen: false)),
        };
        var grades = rungs.Select(r => SkyCover.Shelter(r.Ground, 0, 66, 0)).ToArray();
        if (grades[0] != 0f || grades[^1] < 1f)
        { Console.WriteLine($"    the open sky reads {grades[0]:0.000} and the shut hut {grades[^1]:0.000}; nothing and everything were due"); return false; }
        for (var i = 1; i < rungs.Length; i++)
            if (!(grades[i] > grades[i - 1]))
            { Console.WriteLine($"    {rungs[i].Name} reads {grades[i]:0.000}, no more than {rungs[i - 1].Name} at {grades[i - 1]:0.000}"); return false; }
        return true;
    }

    /// <summary>A wall beside the head shields it, the same whichever side it stands; a crate below
    /// the ears at the head's elbow shields nothing.</summary>
    private static bool AWallShieldsAHead()
    {
        float open = SkyCover.Shelter(new Ground(63), 0, 66, 0);
        var sides = new List<float>();
        foreach (var (sx, sz) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
        {
            var ground = new Ground(63);
            for (var y = 64; y <= 72; y++)
                for (var a = -12; a <= 12; a++)
                    ground.Put(sx != 0 ? 2 * sx : a, y, sz != 0 ? 2 * sz : a, BlockType.Plaster);
            sides.Add(SkyCover.Shelter(ground, 0, 66, 0));
        }
        if (!(sides[0] > open))
        { Console.WriteLine($"    a wall two voxels off reads {sides[0]:0.000}, no more than the open sky's {open:0.000}"); return false; }
        if (sides.Max() - sides.Min() > 0.0001f)
        { Console.WriteLine($"    the same wall on the four sides reads {string.Join(", ", sides.Select(s => s.ToString("0.000")))}"); return false; }
        var crate = new Ground(63);
        crate.Put(1, 64, 0, BlockType.Plank);
        crate.Put(1, 65, 0, BlockType.Plank);
        float elbow = SkyCover.Shelter(crate, 0, 66, 0);
        if (MathF.Abs(elbow - open) > 0.0001f)
        { Console.WriteLine($"    a crate at the elbow, below the ears, reads {elbow:0.000} against the open sky's {open:0.000}"); return false; }
        return true;
    }

    /// <summary>Among bare pillars two apart the head hears every column but the pillars', each at
    /// the disc's own weight; pillars below the ears are no pillars at all.</summary>
    private static bool AGroveOfPillarsIsWorthWhatTheSentenceSays()
    {
        // The head stands at (1, 1), between the posts at even columns.
        float walled = 0f, heard = 0f;
        for (var i = 0; i < SkyCover.ShelterColumns; i++)
        {
            var (dx, dz) = SkyCover.ColumnOffset(i);
            heard += SkyCover.ColumnWeight(i);
            if ((1 + dx) % 2 == 0 && (1 + dz) % 2 == 0) walled += SkyCover.ColumnWeight(i);
        }
        float due = walled / heard;
        float grove = SkyCover.Shelter(PostGrove(12), 1, 66, 1);
        if (MathF.Abs(grove - due) > 0.001f)
        { Console.WriteLine($"    among six-metre pillars the head reads {grove:0.000}; the pillars' own share of the disc is {due:0.000}"); return false; }
        float crates = SkyCover.Shelter(PostGrove(0), 1, 66, 1);
        if (crates != 0f)
        { Console.WriteLine($"    among shoulder-high crates the head reads {crates:0.000}; below the ears they stand in no way of the rain"); return false; }
        return true;
    }

    /// <summary>Walking under a chequered lattice roof, the grade moves from one step to the next
    /// by no more than the head's own tile is worth.</summary>
    private static bool UnderALattePatternTheFullRainWobbles()
    {
        var lattice = new Ground(63);
        for (var z = -24; z <= 24; z++)
            for (var x = -24; x <= 24; x++)
                if (((x + z) & 1) == 0) lattice.Put(x, 70, z, BlockType.ShingleDark);
        float tile = SkyCover.ColumnWeight(0) / DiscWeight();
        float last = SkyCover.Shelter(lattice, -6, 66, 0);
        for (var x = -5; x <= 6; x++)
        {
            float here = SkyCover.Shelter(lattice, x, 66, 0);
            if (MathF.Abs(here - last) > tile + 0.001f)
            { Console.WriteLine($"    stepping onto x {x} under the lattice the grade moved {MathF.Abs(here - last):0.000}; the tile over the head is worth {tile:0.000}"); return false; }
            last = here;
        }
        return true;
    }

    /// <summary>A weather file that asks for faster flashes, faster fog or a faster fog floor than
    /// the limits allow is read back at the limits.</summary>
    private static bool TheFlashClampResistsTheWeatherFile()
    {
        string folder = Path.Combine(Path.GetTempPath(), "belnozo_weather_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var saved = WeatherTuning.Current;
        try
        {
            File.WriteAllText(Path.Combine(folder, "weather.json"),
                "{ \"safeFlashGapSeconds\": -4, \"safeFogCyclesPerSecond\": 999, \"safeFogFloorMetresPerSecond\": 999 }");
            WeatherTuning.Load(folder);
            var read = WeatherTuning.Current;
            if (read.SafeFlashGapSeconds < WeatherConfig.FlashGapFloorSeconds
                || 1f / read.SafeFlashGapSeconds > WeatherSafety.FlashesPerSecondThreshold)
            { Console.WriteLine($"    a file asking for a flash gap of -4 s is read as {read.SafeFlashGapSeconds:0.###} s"); return false; }
            if (read.SafeFogCyclesPerSecond > WeatherConfig.FogCyclesCeiling)
            { Console.WriteLine($"    a file asking for 999 fog cycles a second is read as {read.SafeFogCyclesPerSecond:0.###}"); return false; }
            if (read.SafeFogFloorMetresPerSecond > WeatherConfig.FogFloorMetresCeiling)
            { Console.WriteLine($"    a file asking for a fog floor of 999 m/s is read as {read.SafeFogFloorMetresPerSecond:0.###}"); return false; }
            if (WeatherSafety.FlashAllowed(read.SafeFlashGapSeconds * 0.5f, read))
            { Console.WriteLine("    half the clamped gap after a flash another was allowed"); return false; }
        }
        finally
        {
            WeatherTuning.Swap(saved);
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }
        return true;
    }

    /// <summary>What a new world starts with is nothing brightened and a flash gate already open,
    /// whatever the world left was doing; a fresh keeper shows no flash either.</summary>
    private static bool ATakenWorldDoesNotInheritFlashState()
    {
        foreach (var gap in new[] { -2f, 0.5f, 1.25f, 4f })
        {
            var cfg = WeatherTuning.Current.Copy();
            cfg.SafeFlashGapSeconds = gap;
            var carry = WeatherCarry.ForNewWorld(cfg);
            if (carry.FlashShowing)
            { Console.WriteLine($"    a new world at a gap of {gap} s starts with a flash showing"); return false; }
            if (!WeatherSafety.FlashAllowed(carry.SinceFlashShown, cfg))
            { Console.WriteLine($"    a new world at a gap of {gap} s starts {carry.SinceFlashShown:0.###} s after a flash, with its gate shut"); return false; }
        }
        var keeper = new WeatherKeeper(new Ground(64), new Random(3), WeatherTerrain.Level(Biome.Plains, 64));
        if (keeper.Striking || keeper.LightGain != 1f || keeper.FogGain != 1f)
        { Console.WriteLine("    a fresh keeper starts with its sky brightened"); return false; }
        return true;
    }

    /// <summary>The multiplier the drift cap divides by is the frequency of the finest octave of
    /// the fog noise the post shader draws.</summary>
    private static bool TheFineDriftCapIsDerivedFromTheFinestOctave()
    {
        string path = Path.Combine(Paths.Shaders, "post.frag");
        if (!File.Exists(path))
        { Console.WriteLine($"    {path} is not there to read"); return false; }
        string shader = File.ReadAllText(path);
        string body = Between(shader, "float fogDensityAt(", "\n}");
        var calls = Regex.Matches(body, @"fogNoise\((?<arg>[^;]*?)\)\s*(\*\s*(?<gain>[0-9.]+))?\s*[;+)]");
        if (calls.Count == 0)
        { Console.WriteLine("    the fog's density draws no fogNoise octave"); return false; }
        float finest = 0f;
        foreach (Match call in calls)
        {
            var scale = Regex.Match(call.Groups["arg"].Value, @"\*\s*(?<f>[0-9]+(\.[0-9]+)?)\s*$");
            float frequency = scale.Success ? float.Parse(scale.Groups["f"].Value, System.Globalization.CultureInfo.InvariantCulture) : 1f;
            finest = MathF.Max(finest, frequency);
        }
        if (MathF.Abs(finest - WeatherSafety.FinestOctaveMultiplier) > 0.01f)
        { Console.WriteLine($"    the finest fog octave the shader draws runs at {finest:0.###} times the cell; the cap divides by {WeatherSafety.FinestOctaveMultiplier:0.###}"); return false; }
        var cfg = WeatherTuning.Current;
        if (MathF.Abs(WeatherSafety.CyclesPerSecond(WeatherSafety.PhaseCapCellsPerSecond(cfg)) - cfg.SafeFogCyclesPerSecond) > 0.0001f)
        { Console.WriteLine("    the drift cap at full speed does not come back to the safe fog frequency"); return false; }
        return true;
    }
}
