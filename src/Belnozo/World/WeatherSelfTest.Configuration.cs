using System.Numerics;
using System.Text.Json.Nodes;
using Belnozo.Core;
using Belnozo.Items;

namespace Belnozo.World;

/// <summary>
/// The weather's contracts, asserted against the pure parts.
/// </summary>
public static partial class WeatherSelfTest
{
    // ---------------------------------------------------------------- the configuration
    private static bool Configuration()
    {
        // A directory of its own, so nothing here can leave the real settings rewritten.
        // On a first run the loader writes the defaults out, weather.json included.
        var dir = Path.Combine(Path.GetTempPath(), "belnozo_weather_" + Guid.NewGuid());
        // The tuning is one process-wide value that Load replaces, so it is captured before
        // anything runs and restored in the finally block. Without that, later checks would run
        // against the temporary directory's settings.
        var previous = WeatherTuning.Current;   // Load swaps it in; put it back behind us
        try
        {
            Directory.CreateDirectory(dir);
            WeatherTuning.Load(dir);
            var path = Path.Combine(dir, "weather.json");
            if (!File.Exists(path)) { Console.WriteLine("    the first load wrote no weather.json"); return false; }
            // A fresh file carries the code's repair window.
            if (WeatherTuning.Current.TornadoRepairSeconds != new WeatherConfig().TornadoRepairSeconds)
            {
                Console.WriteLine($"    a fresh file should carry the code's repair window, not {WeatherTuning.Current.TornadoRepairSeconds}");
                return false;
            }
            if (new WeatherConfig().TornCellBudget != 4500)       // 150 / 0.4 * 6 * 2: a touching edit shows up here
            {
                Console.WriteLine($"    the default budget derives to {new WeatherConfig().TornCellBudget}, not 150 / 0.4 * 6 * 2 = 4500");
                return false;
            }
            // Read the raw text rather than the loaded config, because the question is what the
            // file holds, not what the game derived from it.
            var onDisk = (JsonObject)JsonNode.Parse(File.ReadAllText(path))!;
            // The budget is computed from the repair window. If it were also stored in the file,
            // the file and the derivation could disagree.
            if (onDisk.ContainsKey("tornCellBudget"))
            { Console.WriteLine("    the derived budget was written into the file, where it would have a second author"); return false; }

            // The other half of the contract, which is the operator's: the file's one
            // number moves the game. Edit it; load it; read it back from the game's side.
            onDisk["tornadoRepairSeconds"] = 33;
            // Written back as compact JSON. Only the one key changes, so the rest of the file
            // keeps the values the loader wrote.
            File.WriteAllText(path, onDisk.ToJsonString());
            WeatherTuning.Load(dir);
            if (WeatherTuning.Current.TornadoRepairSeconds != 33f)
            { Console.WriteLine($"    the file says 33 and the game runs at {WeatherTuning.Current.TornadoRepairSeconds}"); return false; }
            // The derived budget is capped at 6000. A 33 s window stays well under the cap, so the
            // expected value is the smaller of the two.
            var expected = Math.Min(6000, 984);
            if (WeatherTuning.Current.TornCellBudget != expected)
            { Console.WriteLine($"    the budget derived to {WeatherTuning.Current.TornCellBudget} from a 33 s window, not {expected}"); return false; }
            // And the operator's file was not re-serialised out from under them: the
            // number they typed is the number still on disk.
            var back = (JsonObject)JsonNode.Parse(File.ReadAllText(path))!;
            // This is read as a float because the edit was written as the integer 33 and must
            // still compare equal to 33f after the load.
            if ((float?)back["tornadoRepairSeconds"] != 33f)
            { Console.WriteLine("    the load re-serialised the file and lost the edit"); return false; }
            return true;
        }
        finally
        {
            // Restore the tuning before deleting the directory, so nothing still holds the
            // temporary settings once their file is gone.
            WeatherTuning.Swap(previous);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
    }

    // ------------------------------------------------------------------- the rule file
    private static bool RuleFile()
    {
        // Three things promised of the file, asserted against the filesystem the way
        // Configuration asserts the document: a biome's weather round-trips through the
        // file, so the entries are the values read back rather than the ones typed; the
        // adoption swaps the set consulted and touches nothing else; and Reset returns
        // the built-in sets.
        var dir = Path.Combine(Path.GetTempPath(), "belnozo_weather_rules_" + Guid.NewGuid());
        try
        {
            // A database rooted in the temporary directory, so saving Plains and Forest never
            // touches the real biome files.
            var db = new BiomeDatabase(dir);
            db.Load();

            var plains = db.Find(Biome.Plains);
            plains.Weather = new List<string> { "acidRain", "clear", "clear" };
            plains.WeatherIntensity = 8;
            db.Save(plains);

            var forest = db.Find(Biome.Forest);
            // This list mixes a name the rules count with one they do not, so the Forest total
            // below shows that an unmatched name adds no weight.
            forest.Weather = new List<string> { "storm", "hurricane" };   // a hurricane has no entry of its own
            db.Save(forest);

            // What the operator's inspector would read: the file, by hand.
            var onDisk = (JsonObject)JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "Plains.json")))!;
            if (onDisk["weather"] is not JsonArray arr || arr.Count != 3
                || (string?)arr[0] != "acidRain" || (string?)arr[1] != "clear"
                || (int?)onDisk["weatherIntensity"] != 8)
            {
                Console.WriteLine($"    Plains.json carries weather {onDisk["weather"]} at intensity {onDisk["weatherIntensity"]}, not the three names at eight");
                return false;
            }

            // The game's side, against a copy of the bank the way a fresh boot reads one.
            var back = new BiomeDatabase(dir);
            back.Load();
            var restored = back.Find(Biome.Plains);
            if (restored.Weather.Count != 3 || restored.WeatherIntensity != 8)
            {
                Console.WriteLine($"    the file came back with {restored.Weather.Count} names at intensity {restored.WeatherIntensity}");
                return false;
            }

            // Counted per name: one acid, two clear.
            WeatherRules.Adopt(back);
            // The zero rows matter as much as the counts: Plains' built-in light rain must be gone
            // once its file list replaces the set.
            foreach (var (kind, count) in new (WeatherKind, int)[] { (WeatherKind.AcidRain, 1), (WeatherKind.Clear, 2), (WeatherKind.LightRain, 0), (WeatherKind.Storm, 0), (WeatherKind.Blizzard, 0) })
            {
                int got = WeatherRules.Multiplicity(Biome.Plains, kind);
                if (got != count) { Console.WriteLine($"    after the round trip the Plains name {kind} {got} time(s), not {count}"); return false; }
            }
            if (WeatherRules.Dial(Biome.Plains) != 8) { Console.WriteLine($"    the Plains dial reads {WeatherRules.Dial(Biome.Plains)}, not the file's 8"); return false; }

            // Only the storm counts; the hurricane adds nothing.
            int total = 0;
            // Summing over every kind catches a name that was mapped onto some other kind, not
            // only the one Forest lists.
            foreach (var kind in Enum.GetValues<WeatherKind>()) total += WeatherRules.Multiplicity(Biome.Forest, kind);
            if (WeatherRules.Multiplicity(Biome.Forest, WeatherKind.Storm) != 1 || total != 1)
            { Console.WriteLine($"    a list of storm and a hurricane weighs {total} across every kind; only the storm should count"); return false; }

            // A biome the file does not name rolls its built-in set, at its built-in dial.
            foreach (Biome biome in Enum.GetValues<Biome>())
                if (biome is not (Biome.Plains or Biome.Forest))
                {
                    // Every biome other than the two written to disk must still match its built-in
                    // set exactly, each kind once or not at all, at the neutral dial of 5.
                    var seeded = WeatherRules.Defaults(biome);
                    foreach (var kind in Enum.GetValues<WeatherKind>())
                    {
                        int expect = Array.IndexOf(seeded, kind) >= 0 ? 1 : 0;
                        if (WeatherRules.Multiplicity(biome, kind) != expect)
                        { Console.WriteLine($"    with an empty list {biome} names {kind} {WeatherRules.Multiplicity(biome, kind)} time(s); the design's table says {expect}"); return false; }
                    }
                    if (WeatherRules.Dial(biome) != 5)
                    { Console.WriteLine($"    {biome}'s untouched dial reads {WeatherRules.Dial(biome)}, not the neutral {5}"); return false; }
                }

            // Reset hands the hand back to whoever asserts next (one writable global per
            // contract, like the configuration).
            WeatherRules.Reset();
            // After Reset, Plains rolls light rain again and clear no longer counts. This is the
            // reverse of the round-tripped list, so a Reset that kept the adopted set fails here.
            if (WeatherRules.Multiplicity(Biome.Plains, WeatherKind.LightRain) != 1
                || WeatherRules.Multiplicity(Biome.Plains, WeatherKind.Clear) != 0
                || WeatherRules.Dial(Biome.Plains) != 5)
            { Console.WriteLine("    Reset did not hand the Plains back their built-in set at the neutral dial"); return false; }
            return true;
        }
        finally
        {
            // Reset runs here as well, so a failed assertion above cannot leave the adopted set in
            // place for the checks that follow.
            WeatherRules.Reset();
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
    }

    // --------------------------------------------------------- the composition, controls
    private static bool Overriding()
    {
        // At strength zero the biome's air comes back as the biome's.
        var cfg = GraphicsTuning.Current;
        var look = WeatherLook.Of(WeatherKind.Storm, 1f);
        var clear = WeatherLook.Of(WeatherKind.Clear, 1f);
        if (!clear.Air.IsKeep)
        { Console.WriteLine("    the clear look's air is not Keep"); return false; }
        foreach (var biome in new[] { Biome.Plains, Biome.Stormcrown })
        {
            var surface = BiomeAirs.Get(biome).Surface;
            // At strength 0 the result must equal the surface itself. Stormcrown is included
            // because it authors a flash, so more fields are compared than for Plains.
            var same = WeatherAirs.Compose(surface, look, 0f, cfg, 300f);
            if (!same.Equals(surface))
            { Console.WriteLine($"    {biome}'s air came back changed at strength zero (fog density {same.FogDensity} for {surface.FogDensity})"); return false; }
        }
        return true;
    }

    private static bool SettingOnlyTravels()
    {
        // Composition puts the setting's numbers in for every sentinel, and two percent
        // in, the air has barely moved from them.
        var cfg = GraphicsTuning.Current;
        var look = WeatherLook.Of(WeatherKind.Storm, 1f);
        // Two percent in, the fog has travelled two percent: two percent of the explicit
        // air from the setting's numbers to the storm's.
        var two = WeatherAirs.Compose(BiomeAtmosphere.Keep, look, 0.02f, cfg, 300f);
        if (MathF.Abs(two.FogDensity - cfg.FogDensity) > 0.02f)
        { Console.WriteLine($"    two percent in, fog density is {two.FogDensity} against the setting's {cfg.FogDensity}: it snapped"); return false; }
        // Item2 of the Keep window is the haze end placed from the setting for a 300 m view, the
        // same distance passed to Compose.
        var keepHaze = FogLaw.PlaceWindowForKeep(300f, cfg);
        if (MathF.Abs(two.HazeEndMetres - keepHaze.Item2) > 3f)
        { Console.WriteLine($"    two percent in, the haze ends at {two.HazeEndMetres} m against the setting's {keepHaze.Item2}: it snapped"); return false; }
        // A negative dial is a sentinel. After composition none may remain, even at a strength
        // this small.
        foreach (var (name, value) in Dials(two))
            if (value < 0f) { Console.WriteLine($"    {name} is still a sentinel ({value}) after composition"); return false; }
        return true;
    }

    private static bool FullStrengthIsTheStorm()
    {
        // Light rain leaves the fog to the setting, even at full strength.
        var cfg = GraphicsTuning.Current;
        var look = WeatherLook.Of(WeatherKind.LightRain, 1f);
        var at1 = WeatherAirs.Compose(BiomeAtmosphere.Keep, look, 1f, cfg, 300f);
        // Exact equality is intended here. A look that leaves fog alone must pass the setting's
        // numbers through with no arithmetic applied.
        foreach (var (name, got, asked) in new[]
        {
            ("fog density", at1.FogDensity, cfg.FogDensity),
            ("fog coverage", at1.FogCoverage, cfg.FogCoverage),
            ("fog base", at1.FogBaseMetres, cfg.FogBaseMetres),
            ("fog reach", at1.FogMaxDistanceMetres, cfg.FogMaxDistanceMetres),
        })
            if (got != asked)
            { Console.WriteLine($"    {name} is {got} under light rain, not the setting's {asked}"); return false; }
        return true;
    }

    private static bool FlashIsTheKeepers()
    {
        // The storm passes the biome's flash through as it is and adds none of its own.
        var cfg = GraphicsTuning.Current;
        var stormcrown = BiomeAirs.Get(Biome.Stormcrown).Surface;
        // This guards the check's premise. If Stormcrown authored no flash, the equality below
        // would pass for any composition.
        if (!stormcrown.Flash.Any) { Console.WriteLine("    Stormcrown no longer authors a flash, so this check proves nothing"); return false; }
        var under = WeatherAirs.Compose(stormcrown, WeatherLook.Of(WeatherKind.Storm, 1f), 1f, cfg, 300f);
        if (under.Flash != stormcrown.Flash)
        { Console.WriteLine($"    Stormcrown's flash (mean {stormcrown.Flash.MeanIntervalSeconds} s) came through the storm as mean {under.Flash.MeanIntervalSeconds} s"); return false; }
        var plains = WeatherAirs.Compose(BiomeAirs.Get(Biome.Plains).Surface, WeatherLook.Of(WeatherKind.Storm, 1f), 1f, cfg, 300f);
        // Plains authors no flash, so any flash here could only have come from the storm.
        if (plains.Flash.Any)
        { Console.WriteLine("    a storm over the Plains gave the biome clock a flash of its own"); return false; }
        return true;
    }

    private static bool FogFloorFollowsAtFull()
    {
        var cfg = GraphicsTuning.Current;
        var lightning = WeatherLook.Of(WeatherKind.LightningStorm, 1f);
        // The lightning storm's ground-following floor switches on at once, already true at 5%
        // strength, not partway through the blend.
        if (!WeatherAirs.Compose(BiomeAtmosphere.Keep, lightning, 0.05f, cfg, 300f).FogFollowsGround)
        { Console.WriteLine("    five percent into a lightning storm the fog floor is still the biome's fixed lid"); return false; }
        if (!WeatherAirs.Compose(BiomeAtmosphere.Keep, lightning, 0.95f, cfg, 300f).FogFollowsGround)
        { Console.WriteLine("    ninety-five percent into a lightning storm the fog floor does not follow the ground"); return false; }
        // The plain storm is the control. Composed over Keep, it must leave the flag off.
        if (WeatherAirs.Compose(BiomeAtmosphere.Keep, WeatherLook.Of(WeatherKind.Storm, 1f), 0.95f, cfg, 300f).FogFollowsGround)
        { Console.WriteLine("    a storm, which leaves the flag alone, turned the Keep biome's floor into a ground-follower"); return false; }
        return true;
    }

    private static bool OwnedPartsAreNotTouched()
    {
        // The blizzard writes Rimefall's haze window narrower.
        var blizzard = WeatherLook.Of(WeatherKind.Blizzard, 1f).Air;
        var rimefall = BiomeAirs.Get(Biome.Rimefall).Surface;
        if (blizzard.HazeEndMetres >= rimefall.HazeEndMetres)
        { Console.WriteLine($"    the blizzard's haze ends at {blizzard.HazeEndMetres} m, not inside Rimefall's {rimefall.HazeEndMetres} m"); return false; }
        // The window must start at zero or beyond and end after its start, or the narrower end
        // proves nothing.
        if (blizzard.HazeStartMetres < 0f || blizzard.HazeStartMetres >= blizzard.HazeEndMetres)
        { Console.WriteLine($"    the blizzard's haze starts at {blizzard.HazeStartMetres} m and ends at {blizzard.HazeEndMetres} m"); return false; }
        return true;
    }

    // ----------------------------------------------------------------- the two new looks
    private static bool NewLooks()
    {
        // What the two new weathers author: the lightning storm's haze and floor are
        // blue; the acid rain's are red; the daylight is a ceiling, never raised; the
        // bolts belong to the keeper.
        var grey = new Vector3(0.5f, 0.5f, 0.5f);
        var lightning = WeatherLook.Of(WeatherKind.LightningStorm, 1f);
        var acid = WeatherLook.Of(WeatherKind.AcidRain, 1f);

        // Applying the haze to a neutral grey isolates the tint, so the channel comparisons read
        // the look's own colour.
        var stormHaze = lightning.Air.Haze.Apply(grey);
        if (!(stormHaze.Z > stormHaze.X + FadeSeconds))
        { Console.WriteLine($"    the lightning storm's haze on grey is ({stormHaze.X:0.00},{stormHaze.Y:0.00},{stormHaze.Z:0.00}), not blue"); return false; }

        var rainHaze = acid.Air.Haze.Apply(grey);
        if (!(rainHaze.X > rainHaze.Y + 0.2f && rainHaze.X > rainHaze.Z + 0.2f))
        { Console.WriteLine($"    the acid rain's haze on grey is ({rainHaze.X:0.00},{rainHaze.Y:0.00},{rainHaze.Z:0.00}), not red"); return false; }

        if (!(lightning.GroundHaze.Z > lightning.GroundHaze.X + FadeSeconds && lightning.GroundHazeAlpha > 0f))
        { Console.WriteLine("    the lightning storm's ground haze is not blue, or has none"); return false; }
        if (!(acid.GroundHaze.X > acid.GroundHaze.Y + 0.2f && acid.GroundHaze.X > acid.GroundHaze.Z + 0.2f && acid.GroundHazeAlpha > 0f))
        { Console.WriteLine("    the acid rain's ground haze is not red, or has none"); return false; }

        foreach (var kind in Enum.GetValues<WeatherKind>())
        {
            var look = WeatherLook.Of(kind, 1f);
            // A daylight ceiling above 1 would brighten the scene. Every kind is checked, not only
            // the two new ones.
            if (look.Air.DaylightCeiling > 1f)
            { Console.WriteLine($"    {kind} authors a daylight ceiling of {look.Air.DaylightCeiling}; a ceiling only lowers"); return false; }
            if (look.Air.Flash.Any)
            { Console.WriteLine($"    {kind} authors a flash; the weather's bolts are the keeper's clock"); return false; }
        }

        // The ground haze's colour and alpha are the weather's, the alpha times the
        // strength; outdoors the fog law gets all of it and in a dungeon none.
        var half = WeatherAirs.GroundHaze(lightning, 0.5f);
        // At strength 0.5, the colour passes through unscaled and only the alpha halves, for
        // example an alpha of 0.8 becomes 0.4.
        if (new Vector3(half.X, half.Y, half.Z) != lightning.GroundHaze || MathF.Abs(half.W - lightning.GroundHazeAlpha * 0.5f) > 1e-6f)
        { Console.WriteLine($"    at strength 0.5 the ground haze's amount is {half.W}, not {lightning.GroundHazeAlpha * 0.5f}"); return false; }
        if (WeatherAirs.GroundHaze(lightning, 0f).W != 0f)
        { Console.WriteLine("    at strength zero the ground haze still has an amount"); return false; }
        var full = WeatherAirs.GroundHaze(lightning, 1f);
        // Outdoors the fog law receives the full amount; in a dungeon it receives none.
        if (WeatherAirs.GroundHazeAmount(full, false) != full.W
            || WeatherAirs.GroundHazeAmount(full, true) != 0f)
        { Console.WriteLine($"    the fog law is handed {WeatherAirs.GroundHazeAmount(full, false)} of ground haze outdoors and {WeatherAirs.GroundHazeAmount(full, true)} in a dungeon, not {full.W} and none"); return false; }
        return true;
    }

    // ------------------------------------------------------------------ spawn conditions
    private static bool SpawnsArePhysical()
    {
        var clock = new WeatherClock(new Random(3));
        // The site arguments follow the order Site expects here: biome, height, severity, dial and
        // a weight per kind. Rolls may only draw kinds with non-zero weight.
        var site = Site(Biome.Plains, 100, 1f, 5, k => k == WeatherKind.LightRain || k == WeatherKind.Storm ? 1 : 0);
        for (int i = 0; i < 500; i++)
        {
            var kind = NextRoll(clock, site);
            if (kind != WeatherKind.LightRain && kind != WeatherKind.Storm)
            { Console.WriteLine($"    roll {i} drew {kind} from a list of rain and storm"); return false; }
        }
        return true;
    }

    private static bool GuaranteedCalm()
    {
        // A 75% clear list lands the calm roughly three rolls in four.
        var clock = new WeatherClock(new Random(5));
        var site = Site(Biome.Plains, 100, 0f, 5,
            k => k == WeatherKind.Clear ? 3 : k == WeatherKind.LightRain ? 1 : 0);
        int calm = 0;
        // With weights 3 and 1, about 3000 of 4000 rolls should be clear. The band of 0.65 to 0.85
        // allows for seed noise.
        for (int i = 0; i < 4000; i++) if (NextRoll(clock, site) == WeatherKind.Clear) calm++;
        float fraction = calm / 4000f;
        if (fraction < 0.65f || fraction > 0.85f)
        { Console.WriteLine($"    {fraction:P0} of rolls drew nothing; three clears against one rain should give about 75%"); return false; }
        return true;
    }

    private static bool DialZero()
    {
        // The global knob's zero: the sky clears and stays clear, on four seeds.
        foreach (var seed in new[] { 1, 2, 3, 4 })
        {
            var clock = new WeatherClock(new Random(seed));
            var site = Site(Biome.Plains, 100, 1f, 0, k => k == WeatherKind.Clear ? 0 : 1);
            // Dial zero must hold clear for 6001 one-second steps on every seed, even though every
            // kind except clear carries weight.
            for (int second = 0; second <= 6000; second++)
            {
                clock.Update(1f, site);
                if (clock.Current != WeatherKind.Clear)
                { Console.WriteLine($"    at dial zero (seed {seed}) the sky rolled {clock.Current} at {second} s"); return false; }
            }
        }
        // And the calm at dial ten is about half the calm at five.
        if (CalmShare(5) is not float mid || CalmShare(10) is not float top) return false;
        // Doubling the dial from 5 to 10 should halve the mean calm, so the ratio must sit within
        // 0.1 of 0.5.
        float ratio = top / mid;
        if (MathF.Abs(ratio - 0.5f) > 0.1f)
        { Console.WriteLine($"    the calm at dial ten is {top:0} s against {mid:0} s at five: a ratio of {ratio:0.00}, not about a half"); return false; }
        return true;
    }

    private static bool HomeRingIsStorms()
    {
        var clock = new WeatherClock(new Random(9));
        // A null weight function falls back to the biome's own list. Severity 0.12 stands for the
        // home ring.
        var site = Site(Biome.Plains, 100, 0.12f, 5, null);
        for (int i = 0; i < 2000; i++)
        {
            var kind = NextRoll(clock, site);
            if (kind == WeatherKind.Tornado || kind == WeatherKind.AcidRain)
            { Console.WriteLine($"    the home ring rolled {kind} at severity 0.12"); return false; }
        }
        // And the rim reaches the tornado and the acid rain inside two thousand rolls
        // at full severity.
        var rim = Site(Biome.Plains, 100, 1f, 5, null);
        bool tornado = false, hurricane = false;
        // The loop stops early once both kinds have appeared. The clock from the home-ring loop is
        // reused, continuing its random sequence.
        for (int i = 0; i < 2000 && !(tornado && hurricane); i++)
        {
            var kind = NextRoll(clock, rim);
            tornado |= kind == WeatherKind.Tornado;
            hurricane |= kind == WeatherKind.AcidRain;
        }
        if (!tornado || !hurricane)
        { Console.WriteLine($"    at severity 1 the rim never rolled {(tornado ? "acid rain" : "a tornado")}"); return false; }
        return true;
    }

    // ------------------------------------------------------------- the summoning control
    private static bool SummonHoldsTheSky()
    {
        // A summon holds the sky for its whole window and then releases it; the short
        // calm configured here keeps the release quick.
        var config = WeatherTuning.Swap(new WeatherConfig { CalmMeanSeconds = 1f, CalmMinSeconds = 1f });
        try
        {
            // AlwaysClear keeps the clock from rolling weather of its own, so any change after the
            // summon ends comes from the release.
            var clock = new WeatherClock(new AlwaysClear());
            var site = Site(Biome.Plains, 100, 1f, 5, null);
            // A zero-length update first, so the clock has seen the site before the summon.
            clock.Update(0f, site);
            var result = clock.Summon(WeatherKind.AcidRain, 90f, site);
            if (result != SummonResult.Accepted
                || clock.Current != WeatherKind.AcidRain || clock.Intensity != 1f
                || clock.Remaining != 90f || !clock.Summoned)
            { Console.WriteLine($"    the summon left {clock.Current} at intensity {clock.Intensity} with {clock.Remaining} s"); return false; }
            // Run the clock out: the rain holds the whole window and releases to clear.
            float t = 0f;
            // Stepping 0.1 s at a time to 80 s stays inside the 90 s window. Running on to 100 s
            // passes the end, and with the short calm configured the sky must read clear by then.
            for (; t < 80f; t += 0.1f) clock.Update(0.1f, site);
            if (clock.Current != WeatherKind.AcidRain)
            { Console.WriteLine($"    after 80 s of a 90 s summon the sky is {clock.Current}"); return false; }
            for (; t < 100f; t += 0.1f) clock.Update(0.1f, site);
            if (clock.Current != WeatherKind.Clear)
            { Console.WriteLine($"    after 100 s the 90 s summon is still {clock.Current} at strength {clock.Strength}"); return false; }
            return true;
        }
        finally { WeatherTuning.Swap(config); }
    }

    /// <summary>
    /// The tornado's refusal on the mountains leaves the clock as it was; every other
    /// weather is accepted there, and every weather on the beach.
    /// </summary>
    private static bool MountainRefusal()
    {
        var mountains = Site(Biome.Mountains, 400, 1f, 5, null);
        var beach = Site(Biome.Beach, 94, 1f, 5, null);

        var kept = new WeatherClock(new Random(1));
        // A refusal must leave the sky as it was: clear, not summoned and with no time remaining.
        if (kept.Summon(WeatherKind.Tornado, 240f, mountains) != SummonResult.RefusedMountains
            || kept.Current != WeatherKind.Clear || kept.Summoned || kept.Remaining != 0f)
        { Console.WriteLine($"    a tornado on the mountains was not refused, or the refusal changed the sky to {kept.Current}"); return false; }

        // Everything but the tornado is accepted on the mountains, and everything on the beach.
        foreach (var kind in Enum.GetValues<WeatherKind>())
        {
            // Clear is skipped because summoning it would say nothing about acceptance.
            if (kind == WeatherKind.Clear) continue;
            if (kind != WeatherKind.Tornado)
            {
                var climber = new WeatherClock(new Random(1));
                if (climber.Summon(kind, 240f, mountains) != SummonResult.Accepted || climber.Current != kind)
                { Console.WriteLine($"    {kind} was refused on the mountains"); return false; }
            }
            var elsewhere = new WeatherClock(new Random(1));
            if (elsewhere.Summon(kind, 240f, beach) != SummonResult.Accepted || elsewhere.Current != kind)
            { Console.WriteLine($"    {kind} was refused on the beach"); return false; }
        }

        // A summoned blizzard on the beach is still the blizzard twenty seconds in.
        var defended = new WeatherClock(new Random(1));
        defended.Summon(WeatherKind.Blizzard, 240f, beach);
        // 1200 steps of 1/60 s make the twenty seconds. The blizzard must hold on a biome where it
        // is not native.
        for (int i = 0; i < 1200; i++) defended.Update(1f / 60f, beach);
        if (defended.Current != WeatherKind.Blizzard)
        { Console.WriteLine($"    twenty seconds on, the summoned blizzard on the beach had become {defended.Current}"); return false; }

        // The keeper answers with the refusal: after a refused tornado the sky is the
        // storm the message promises.
        var keeper = new WeatherKeeper(new Ground(64), new Random(5), WeatherTerrain.Level(Biome.Mountains, 400));
        var answer = keeper.Summon(WeatherKind.Tornado, new Vector3(0.5f, 65f, 0.5f), Vector3.UnitX);
        if (answer != SummonResult.RefusedMountains)
        { Console.WriteLine($"    the keeper answered {answer} for a tornado summoned on the mountains"); return false; }
        if (keeper.Current != WeatherKind.Storm || !keeper.Summoned)
        { Console.WriteLine($"    the refused tornado left the sky {keeper.Current} (summoned: {keeper.Summoned}); the message promises a storm"); return false; }
        return true;
    }
}
