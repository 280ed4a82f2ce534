using System.Diagnostics;
using System.Globalization;
using System.Numerics;
using System.Text;
using System.Text.Json;
using Belnozo.Core.Intro;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

/// <summary>
/// <c>--wild seed rings [step] [cliff|worst] [Dial=value ...]</c> counts homestead squares across the world's rings. It
/// tests a candidate every <c>step</c> voxels against the planning grid and the feature set only (no mesh, no audio, no
/// window) and prints one table per unit and border. Each table gives how many candidates there are, how many have a dry
/// middle, how many are valid, and which cause refuses the rest first. It also gives how far each settlement's door is
/// from its nearest valid square, and how long a check takes.
/// <para>
/// <c>cliff</c> or <c>worst</c> picks the village border; <c>Name=value</c> sets a <see cref="HomesteadRules"/> dial, and
/// an unknown one stops the census. <c>--wild nearest seed x z</c> finds the nearest valid square to a point.
/// </para>
/// </summary>
internal static partial class WildCensus
{
    private const int TileSize = 4096;

    /// <summary>The block sizes, in voxels, a census makes a table for.</summary>
    internal static readonly int[] Units = [1, 2];

    /// <summary>The rules the dials start from, before a table sets its unit and border.</summary>
    private static HomesteadRules Baseline = HomesteadRules.Default;

    /// <summary>
    /// The ring radii the walk searches outward, so a close village stops early and a far one gets room.
    /// </summary>
    private static readonly int[] SearchRadii = [1500, 3000, 6000, 12000];

    /// <summary>
    /// The usage line. <c>save=</c> lays the story as that save has it; <c>nostory</c> lays none of it.
    /// </summary>
    private const string Usage =
        "usage: --wild seed rings [step] [cliff|worst] [Dial=value ...] [nostory | save=file] [--out file]   |"
        + "   " +
        "--wild nearest seed x z [blocks=2] [worst] [nostory | save=file]";

    /// <summary>The rules one table uses: the baseline with its unit and border, clamped.</summary>
    internal static HomesteadRules RulesFor(int unit, VillageBorderMode border)
    {
        return (Baseline with { VoxelsPerBlock = unit, VillageBorder = border }).Clamped();
    }

    /// <summary>Forget every <c>Name=value</c> dial the last run set, so a caller that runs more than one census in a
    /// session starts each of them afresh instead of carrying them over.</summary>
    internal static void ResetDials()
    {
        Baseline = HomesteadRules.Default;
    }

    /// <summary>Runs one census; returns the process exit code.</summary>
    internal static int Run(string[] args)
    {
        // Everything the census prints, kept for --out as well as written to the console.
        var report = new StringBuilder();

        void Say(string line = "")
        {
            report.AppendLine(line);
            Console.WriteLine(line);
        }

        var words = args.Skip(1).ToList();
        string? outPath = null;
        // --out and its file are taken out before anything else, so the positional seed and rings
        // and the other words never see them. A trailing --out with no file is left in and refused
        // below as an unknown word.
        int flagAt = words.IndexOf("--out");
        if (flagAt >= 0 && flagAt + 1 < words.Count)
        {
            outPath = words[flagAt + 1];
            words.RemoveRange(flagAt, 2);
        }

        if (words.Count < 2 || !int.TryParse(words[0], out int seed) || !int.TryParse(words[1], out int limit))
        {
            Console.WriteLine(Usage);
            return 2;
        }

        // The story words are removed from the list here, so the loop below that treats every
        // other word as a step, border or dial never meets them.
        string? storyComplaint = TakeStoryWords(words, out StoryMode storyMode, out string? savePath);
        if (storyComplaint != null)
        {
            Console.WriteLine("--wild: " + storyComplaint);
            return 2;
        }

        int step = 64;
        var borders = new List<VillageBorderMode> { VillageBorderMode.CliffFoot, VillageBorderMode.WorstLayout };
        // Dials are every word with '=' after the seed and rings; they are set before the other
        // words are read, and an unknown one stops the run with exit code 2.
        var dialWords = words.Skip(2).Where(static w => w.Contains('=')).ToList();
        string? dialComplaint = SetDials(dialWords);
        if (dialComplaint != null)
        {
            Console.WriteLine("--wild: " + dialComplaint);
            return 2;
        }

        foreach (string token in words.Skip(2).Where(static w => !w.Contains('=')))
        {
            // A step below 8 is not a step and falls to the unknown-word error; a larger one is
            // rounded down to a multiple of 8, so 100 becomes 96.
            if (int.TryParse(token, out int number) && number >= 8) step = number / 8 * 8;
            else if (token.Equals("cliff", StringComparison.OrdinalIgnoreCase)) borders = [VillageBorderMode.CliffFoot];
            else if (token.Equals("worst", StringComparison.OrdinalIgnoreCase)) borders = [VillageBorderMode.WorstLayout];
            else
            {
                Console.WriteLine("--wild: do not know '" + token + "'");
                return 2;
            }
        }

        // The rings are clamped into the world's range, so a negative or too large count still
        // gives tables from ring 0 up to the last ring.
        limit = Math.Clamp(limit, 0, WorldRings.Count - 1);
        // Starts the report afresh, so only what the census itself prints goes to the --out file.
        report = new StringBuilder();
        TerrainGenerator generator = Prepare(seed, out double prepSeconds);
        string? storyError = PrepareStory(generator, seed, storyMode, savePath, out IReadOnlyList<IWildSource>? story, out string sources);
        if (storyError != null)
        {
            Console.WriteLine("--wild: " + storyError);
            return 2;
        }

        Say($"# Wild-test census, seed {seed}, rings 0..{limit}, candidates every {step} voxels{(dialWords.Count == 0 ? "" : ", dials: " + string.Join(" ", dialWords))}");
        Say();
        Say($"(content: {Paths.ContentRoot}; rivers ready in {prepSeconds:F1} s; {Environment.ProcessorCount} threads; rings: "
            + string.Join(", ", Enumerable.Range(0, limit + 1)
                .Select(i => $"{i} {WorldRings.NameOf(i)} out to {WorldRings.OuterRadiusVoxels(i)} voxels")) + ")");
        Say();
        Say("(the story's country: " + sources + ")");
        Say();

        var tables = new List<Table>();
        foreach (int unit in Units)
            foreach (VillageBorderMode border in borders)
                tables.Add(new Table(unit, border, limit));

        var timer = Stopwatch.StartNew();
        // A reach override of 0 means the disc is bounded by the outer ring's radius.
        CensusSquares(generator, tables, limit, step, 0, story);
        double squaresSeconds = timer.Elapsed.TotalSeconds;
        timer.Restart();
        CensusWalks(generator, tables, limit, step, story);
        double walksSeconds = timer.Elapsed.TotalSeconds;

        foreach (Table table in tables) Print(table, limit, step, Say);
        // The spots table is printed only for the first table: unit 1, and the cliff-foot border
        // when both borders are run.
        PrintSpots(tables[0], Say);
        PrintPlaces(generator, limit, Say);
        Say($"(the squares took {squaresSeconds:F0} s, the walks {walksSeconds:F0} s)");

        if (outPath != null)
        {
            File.WriteAllText(outPath, report.ToString());
            Console.WriteLine("written to " + outPath);
        }

        return 0;
    }

    /// <summary>
    /// Builds the generator and waits for its rivers, and says how long that took.
    /// </summary>
    private static TerrainGenerator Prepare(int seed, out double seconds)
    {
        var timer = Stopwatch.StartNew();
        var generator = new TerrainGenerator(seed);
        // The rivers must be ready before any land is sampled, so this blocks until they are.
        generator.PrepareRivers().Wait();
        seconds = timer.Elapsed.TotalSeconds;
        return generator;
    }

    /// <summary>How <see cref="PrepareStory"/> lays the story's places: as a new world would, from a save, or not at all.</summary>
    internal enum StoryMode { NewWorld, Save, None }

    /// <summary>
    /// Takes the census' two story words out of its argument list: <c>save=file</c> for a world the player already has, or
    /// <c>nostory</c> for a country where none of the story's places is laid.
    /// </summary>
    /// <returns>A complaint to report, or null.</returns>
    internal static string? TakeStoryWords(List<string> words, out StoryMode mode, out string? savePath)
    {
        mode = StoryMode.NewWorld;
        savePath = null;
        var saves = words.Where(static w => w.StartsWith("save=", StringComparison.OrdinalIgnoreCase)).ToList();
        bool nostory = words.Any(static w => w.Equals("nostory", StringComparison.OrdinalIgnoreCase));
        // Every save= and nostory word is removed even when the pair is refused below, so the
        // caller's list never keeps them.
        words.RemoveAll(w => w.StartsWith("save=", StringComparison.OrdinalIgnoreCase) || w.Equals("nostory", StringComparison.OrdinalIgnoreCase));

        if (saves.Count > 1) return "one save= at most";
        if (saves.Count == 1 && nostory) return "'nostory' and 'save=' say two different things";
        if (saves.Count == 1)
        {
            // The file name is whatever follows the prefix as written, its case kept.
            savePath = saves[0]["save=".Length..];
            if (savePath.Length == 0) return "'save=' names no file";
            mode = StoryMode.Save;
        }
        else if (nostory) mode = StoryMode.None;
        return null;
    }

    /// <summary>
    /// Reads the save a census was asked to borrow its story from and lays that story down, or says why it could not: a
    /// file that is not JSON, and a save of another seed, are both plain words rather than a .NET exception. The extra
    /// list is what <see cref="WildScene.Build"/> keeps the ground off.
    /// </summary>
    /// <returns>An error to report, or null with <paramref name="extra"/> and <paramref name="said"/> set.</returns>
    internal static string? PrepareStory(TerrainGenerator generator, int seed, StoryMode mode, string? savePath,
        out IReadOnlyList<IWildSource>? extra, out string said)
    {
        extra = null;
        if (mode == StoryMode.Save)
        {
            SaveData? read;
            // Only these read and parse failures become a message; any other exception still
            // escapes.
            try { read = JsonSerializer.Deserialize<SaveData>(File.ReadAllText(savePath!), SaveSystem.JsonOptions); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or NotSupportedException or ArgumentException)
            {
                said = "";
                return $"the save '{savePath}' will not read: {error.Message}";
            }
            // A file holding only the JSON literal null deserialises to null rather than throwing.
            if (read == null)
            {
                said = "";
                return $"'{savePath}' is not a save";
            }
            if (read.Seed != seed)
            {
                said = "";
                return $"the save '{savePath}' is of seed {read.Seed}, not {seed}";
            }
            HomesteadStory story = LaySavedStory(generator, read, out said);
            extra = [story];
            // said is overwritten here to wrap the text LaySavedStory set with where it came from.
            said = $"as the save '{Path.GetFileName(savePath!)}' lays it at load: {said}";
            return null;
        }
        if (mode == StoryMode.None)
        {
            said = "NOT LAID (nostory) - the farm, the mills, the beach, the walk and Blackstake Hold keep nothing off here, so a square named near the story's start may be one the game refuses";
            return null;
        }
        HomesteadStory? laid = LayNewWorldStory(generator, out said);
        if (laid != null) extra = [laid];
        said = $"as a new world of seed {seed} lays it: {said}";
        return null;
    }

    /// <summary>
    /// Lays a new world's story places down with <see cref="StoryWorld.LayNew"/>, facing the sun of the intro's night hour,
    /// and says what it laid: the landing, the farm, the story's town and Blackstake Hold's place. A failure is reported
    /// in words and lays nothing.
    /// </summary>
    internal static HomesteadStory? LayNewWorldStory(TerrainGenerator generator, out string said)
    {
        try
        {
            var sun = new DayCycle(IntroTuning.Current.NightHour);
            Vector3 toSun = -sun.SunDirection;

            // The boat-landing callback throws, so a seed whose shore takes no boat fails to lay
            // the story; the catch below turns that into words and lays nothing.
            StoryWorld world = StoryWorld.LayNew(generator, new Vector2(toSun.X, toSun.Z), () =>
                throw new InvalidOperationException(
                    "no shore takes the boat on this seed, and the road's landing needs a whole world to find"));
            StoryWorldRecord record = world.Record();

            said = FormattableString.Invariant($"the landing at ({world.Site.Landing.X:0}, {world.Site.Landing.Z:0}), ")
                 + (world.Farm is { } farm ? FormattableString.Invariant($"the farm at ({farm.Site.X}, {farm.Site.Z}), ") : "no farm, ")
                 + (world.Town != null ? $"the story's town {world.Town.Name}, " : "no story's town, ")
                 + (world.Camp is { } camp ? FormattableString.Invariant($"Blackstake Hold's place at ({camp.X}, {camp.Z})") : "no place for Blackstake Hold")
                 + $"; {generator.Features.ClearingStrokes.Count} cleared strokes";
            return HomesteadStory.ForWorld(record);
        }
        catch (Exception error)
        {
            // The base exception's message is used, so a failure wrapped by the laying code still
            // reads as its root cause.
            said = "NOT LAID - " + error.GetBaseException().Message;
            return null;
        }
    }

    /// <summary>
    /// Lays a saved story down: the farm relayed from the first story site that gives one, the town the save records (or
    /// the one its ambush reported), the mills, and Blackstake Hold's place, and says what it laid.
    /// </summary>
    internal static HomesteadStory LaySavedStory(TerrainGenerator generator, SaveData save, out string said)
    {
        var sites = save.StorySites.ToList();
        SavedStoryTown? town = save.StoryTown
                               ?? (save.Ambush is { ReportedName.Length: > 0 } change
                                   ? new SavedStoryTown { X = change.ReportedX, Z = change.ReportedZ, Name = change.ReportedName }
                                   : null);
        StoryFarm? farm = null;
        foreach (SavedStorySite site in sites)
        {
            try
            {
                // Only the first site that relays a farm is kept; a site that throws is reported
                // and the next one is tried.
                if (farm == null) farm = StoryFarmstead.Relay(generator, site);
            }
            catch (Exception error)
            {
                Console.WriteLine("Story: the farm could not be laid again: " + error.GetBaseException().Message);
            }
        }
        // The town is settled after the farm, since keeping it takes the farm into account, and
        // the mills and camp are laid from that town.
        town = StoryWorld.KeepTheTown(generator, farm, town);
        StoryWorld.LayTheMills(generator, town, sites);
        SavedStorySite? camp = StoryCamp.Keep(generator, town, sites);
        CampState camps = StoryCamp.StateOf(save.Quests);
        said = (farm != null ? FormattableString.Invariant($"the farm at ({farm.Site.X}, {farm.Site.Z}), ") : "no farm, ")
               + (town is { } t ? $"the story's town {t.Name}, " : "no story's town, ")
               + (camp != null ? FormattableString.Invariant($"Blackstake Hold's place at ({camp.X}, {camp.Z}) (its quests say {camps}; kept off in every state)") : "no place for Blackstake Hold")
               + $"; {generator.Features.ClearingStrokes.Count} cleared strokes";
        // The extra source carries only the camp; what the farm, town and mills keep off is laid
        // into the generator above.
        return new HomesteadStory(camp, null);
    }

    /// <summary>One table per unit per border.</summary>
    internal static List<object> NewTables(int limit, IEnumerable<VillageBorderMode> borders)
    {
        return Units.SelectMany(unit => borders.Select(border => (object)new Table(unit, border, limit))).ToList();
    }

    /// <summary>One table's numbers for one ring, copied.</summary>
    internal static (long Candidates, long DryMiddle, long Valid, Dictionary<OffenderKind, long> Refused) Counts(object table, int ring)
    {
        // The refusal map is copied, so a caller changing it leaves the table unchanged.
        RingStats stats = ((Table)table).Rings[ring];
        return (stats.Positions, stats.DryMiddle, stats.Valid, new Dictionary<OffenderKind, long>(stats.Refused));
    }

    internal static (int Unit, VillageBorderMode Border) Dials(object table)
        => (((Table)table).Unit, ((Table)table).Border);

    internal static void CensusSquares(TerrainGenerator generator, List<object> tables, int limit, int step, int reachOverride, IReadOnlyList<IWildSource> extra = null)
        => CensusSquares(generator, tables.Cast<Table>().ToList(), limit, step, reachOverride, extra);

    /// <summary>
    /// Every candidate's verdict, counted per ring. Each tile's land is sampled once, grown by the widest table's
    /// half-span and the scene's cover pad, and every table builds its scene from it. A positive
    /// <paramref name="reachOverride"/> bounds the disc instead of the outer ring's radius.
    /// </summary>
    private static void CensusSquares(TerrainGenerator generator, List<Table> tables, int limit, int step, int reachOverride = 0, IReadOnlyList<IWildSource> extra = null)
    {
        int reach = reachOverride > 0 ? reachOverride : WorldRings.OuterRadiusVoxels(limit);
        // Rounds up, so a reach of 4097 voxels gives two tiles each way and the loops cover
        // -8192..8191.
        int tiles = (reach + 4095) / 4096;
        // The land is sampled once per tile for the widest table, so every narrower table can
        // build its scene from the same grid.
        HomesteadRules widest = tables.Select(static t => RulesFor(t.Unit, t.Border)).MaxBy(static r => r.Span);
        int pad = widest.Span / 2 + WildScene.CoverPad(widest) + 16;

        for (int tileZ = -tiles; tileZ < tiles; tileZ++)
        {
            for (int tileX = -tiles; tileX < tiles; tileX++)
            {
                var tile = new RectI(tileX * 4096, tileZ * 4096, tileX * 4096 + 4095, tileZ * 4096 + 4095);
                // The nearest point of the tile to the origin is the origin clamped into it; if
                // even that point lies outside the reach, no candidate in the tile can count, and
                // the tile is skipped before any sampling.
                long clampedX = Math.Clamp(0L, tile.MinX, tile.MaxX);
                long clampedZ = Math.Clamp(0L, tile.MinZ, tile.MaxZ);
                if (clampedX * clampedX + clampedZ * clampedZ > (long)reach * reach) continue; // tile beyond the disc
                // The read area is the tile grown by half the widest square, the scene's cover pad
                // and 16 more, so a square whose candidate lies at the tile's edge is still judged
                // on land that was sampled.
                RectI read = tile.Expanded(pad);
                LandGrid land = WildScene.SampleLand(generator, read, widest);
                foreach (Table table in tables)
                {
                    HomesteadRules rules = RulesFor(table.Unit, table.Border);
                    WildScene scene = WildScene.Build(generator, read, extra, rules, 0L, land);
                    // Rounds the tile's edge up to a multiple of step, so candidates sit on one
                    // world-wide lattice and no two tiles count the same point. With step 64 and
                    // MinZ -4096 this gives -4096; with MinZ 4096 it gives 4096.
                    int from = (int)Math.Ceiling(tile.MinZ / (double)step) * step;
                    for (int z = from; z <= tile.MaxZ; z += step)
                    {
                        int startX = (int)Math.Ceiling(tile.MinX / (double)step) * step;
                        for (int x = startX; x <= tile.MaxX; x += step)
                        {
                            // Cut at the exact disc per candidate, since the tile test above only
                            // drops tiles wholly outside it.
                            if ((long)x * x + (long)z * z > (long)reach * reach) continue;
                            if (WorldRings.Beyond(x, z)) continue; // beyond the rings: no claim there
                            // Anything past the last counted ring is folded into the last row, as
                            // the tables have only limit + 1 rings.
                            int ring = Math.Min(limit, WorldRings.RingAt(x, z));
                            // The candidate is the square's middle; the key is its corner, half a
                            // span back and snapped down to the rules' snap, so the same snapping
                            // as the game's claim is tested.
                            SquareKey key = new(
                                SquareGeometry.SnapDown(x - rules.Span / 2, rules.Snap),
                                SquareGeometry.SnapDown(z - rules.Span / 2, rules.Snap));
                            // Only the check itself is timed, not the scene build, so the
                            // us-per-check column measures a single verdict.
                            long started = Stopwatch.GetTimestamp();
                            WildVerdict verdict = scene.Check(key);
                            long elapsed = Stopwatch.GetTimestamp() - started;
                            RingStats stats = table.Rings[ring];
                            stats.Positions++;
                            stats.Checks++;
                            stats.CheckTicks += elapsed;
                            if (verdict.MiddleDry) stats.DryMiddle++;
                            // A refusal is tallied under its first offender only, so the refused
                            // counts add up to candidates minus valid.
                            if (verdict.Ok) stats.Valid++;
                            else if (verdict.Offenders[0] is { } refusal)
                                stats.Refused[refusal.Kind] = stats.Refused.GetValueOrDefault(refusal.Kind) + 1;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Every settlement within the rings, walked to its nearest valid square once per table.
    /// </summary>
    private static void CensusWalks(TerrainGenerator generator, List<Table> tables, int limit, int step, IReadOnlyList<IWildSource> extra)
    {
        int outerRadius = WorldRings.OuterRadiusVoxels(limit);
        // Settlements are looked up one per 1024-voxel tile, and one more tile each way covers a
        // site near the edge of the disc.
        int tileRadius = outerRadius / 1024 + 1;
        var sites = new List<SettlementSite>();
        for (int tz = -tileRadius; tz <= tileRadius; tz++)
        {
            for (int tx = -tileRadius; tx <= tileRadius; tx++)
            {
                SettlementSite? placed = generator.Settlements.In(tx, tz);
                if (placed is { } site && site.X * (long)site.X + site.Z * (long)site.Z <= (long)outerRadius * outerRadius
                    && !WorldRings.Beyond(site.X, site.Z))
                    sites.Add(site);
            }
        }

        // Sorted by position, so the walks come out in the same order on every run.
        foreach (SettlementSite site in sites.OrderBy(static s => s.X).ThenBy(static s => s.Z))
        {
            // Its result is unused; each WalkOf below finds the door again.
            DoorOf(generator, site);
            int ring = Math.Min(limit, WorldRings.RingAt(site.X, site.Z));
            foreach (Table table in tables)
            {
                HomesteadRules rules = RulesFor(table.Unit, table.Border);
                table.Walks.Add(WalkOf(generator, rules, site, ring, step, extra));
            }
        }
    }

    /// <summary>
    /// A settlement's walk under one set of dials: its front door (see <see cref="DoorOf"/>), the nearest valid square to
    /// it (<see cref="NearestValid(TerrainGenerator, HomesteadRules, int, int, int, out int, out int, out SquareKey, out WildVerdict, IReadOnlyList{IWildSource})"/>),
    /// and how far past the claim's reach the square's middle lies - zero when it is already within reach.
    /// </summary>
    internal static Walk WalkOf(TerrainGenerator generator, HomesteadRules rules, SettlementSite site, int ring, int step, IReadOnlyList<IWildSource> extra = null)
    {
        (int x, int z) door = DoorOf(generator, site);
        if (!NearestValid(generator, rules, door.x, door.z, step, out int cx, out int cz, out SquareKey square, out _,
                extra))
        {
            // An unreached village gets infinite distances, and Found false keeps it out of the
            // percentiles and counts it as none found.
            return new Walk(site.Name, ring, double.PositiveInfinity, false, door.x, door.z, 0, 0, double.PositiveInfinity);
        }

        // Distance from the door to the square's middle, the corner plus half a span; with the
        // corner at 100, a span of 32 and the door at 116 the middle is 116 and the distance 0.
        double distance = Math.Sqrt(Math.Pow(square.MinX + rules.Span / 2.0 - door.x, 2) + Math.Pow(square.MinZ + rules.Span / 2.0 - door.z, 2));
        // Reach is in voxels, so this is still voxels; the result is halved into metres, and a
        // square within reach walks 0.
        double metres = Math.Max(0, distance - rules.ClaimReach);
        // Voxels to metres: half a metre each.
        return new Walk(site.Name, ring, metres * 0.5, true, door.x, door.z, square.MinX, square.MinZ, distance * 0.5);
    }

    private static void PrintSpots(Table table, Action<string> say)
    {
        HomesteadRules rules = RulesFor(table.Unit, table.Border);
        say($"## Where to claim first: each village's nearest valid square (unit {table.Unit}, border {table.Border})");
        say("");
        say("| village | ring | door x z | square corner x z | middle from the door m | walk beyond reach m | stand |");
        say("|---|---|---|---|---|---|---|");
        foreach (Walk walk in table.Walks.OrderBy(static w => w.Ring).ThenBy(static w => w.Village, StringComparer.Ordinal))
        {
            if (!walk.Found)
            {
                say($"| {walk.Village} | {walk.Ring} | {walk.DoorX} {walk.DoorZ} | none within 12,000 voxels | | | |");
                continue;
            }

            string stand = walk.Metres <= 0 ? "at the door" : $"walk {walk.Metres:0} m towards ({walk.CornerX + rules.Span / 2}, {walk.CornerZ + rules.Span / 2})";
            say($"| {walk.Village} | {walk.Ring} | {walk.DoorX} {walk.DoorZ} | {walk.CornerX} {walk.CornerZ} | {walk.ToMiddleMetres:0} | {walk.Metres:0} | {stand} |");
        }

        say("");
    }

    /// <summary>
    /// A settlement's front door: two blocks out from the door of its nearest town hall, or the site itself when none is
    /// found around it.
    /// </summary>
    internal static (int X, int Z) DoorOf(TerrainGenerator generator, SettlementSite site)
    {
        var features = new List<WorldFeature>();
        // The search box is the settlement's keep-out radius rounded up plus 16 voxels, so a hall
        // near that edge is still collected.
        int reach = (int)Math.Ceiling((double)WildProviders.KeepOutOf(site)) + 16;
        generator.Features.Collect(new RectI(site.X - reach, site.Z - reach, site.X + reach, site.Z + reach), features);
        var door = features.OfType<StructureFeature>()
            .Where(static f => string.Equals(f.Name, "town_hall", StringComparison.OrdinalIgnoreCase))
            .OrderBy(f => Math.Pow(f.OriginX - site.X, 2) + Math.Pow(f.OriginZ - site.Z, 2))
            .FirstOrDefault()?.DoorWorld();
        if (door is { } found)
        {
            (int doorX, int doorZ, int outX, int outZ, _) = found;
            // Two steps along the door's outward direction, so the point stands outside the hall
            // rather than in its doorway.
            return (doorX + outX * 2, doorZ + outZ * 2);
        }

        return (site.X, site.Z);
    }

    /// <summary>Corner of the nearest valid square searching a spiral of rings around a point, or whether none was found.</summary>
    internal static bool NearestValid(TerrainGenerator generator, HomesteadRules rules, int x, int z, int step,
        out int centreX, out int centreZ)
        => NearestValid(generator, rules, x, z, step, out centreX, out centreZ, out _, out _);

    /// <summary>
    /// Searches each of the radii in turn, building that radius's scene once and testing its candidates nearest first;
    /// the first valid square wins.
    /// </summary>
    internal static bool NearestValid(TerrainGenerator generator, HomesteadRules rules, int x, int z, int step,
        out int centreX, out int centreZ, out SquareKey square, out WildVerdict verdict, IReadOnlyList<IWildSource> extra = null)
    {
        centreZ = centreX = 0;
        square = default;
        verdict = null;
        // Each radius builds a fresh, larger scene and searches its whole disc again; the first
        // radius with any valid square stops the search.
        foreach (int radius in SearchRadii)
        {
            // The same pad as the census uses, so a candidate near the radius still has its whole
            // square and cover read.
            int pad = rules.Span / 2 + WildScene.CoverPad(rules) + 16;
            var read = new RectI(x - radius - pad, z - radius - pad, x + radius + pad, z + radius + pad);
            WildScene scene = WildScene.Build(generator, read, extra, rules);
            var candidates = new List<(long Squared, int X, int Z)>();
            // Rounds toward zero to a multiple of step, so the offsets are symmetric around the
            // point: with radius 1500 and step 64 they start at -1472.
            int start = -radius / step * step;
            for (int dz = start; dz <= radius; dz += step)
            {
                for (int dx = start; dx <= radius; dx += step)
                {
                    long squared = (long)dx * dx + (long)dz * dz;
                    if (squared > (long)radius * radius) continue;
                    if (WorldRings.Beyond(x + dx, z + dz)) continue; // beyond the rings: no claim there
                    candidates.Add((squared, x + dx, z + dz));
                }
            }

            // Ties in distance are broken by x then z, so the same point always gives the same
            // square.
            candidates.Sort(static (a, b) => a.Squared != b.Squared ? a.Squared.CompareTo(b.Squared)
                : a.X != b.X ? a.X.CompareTo(b.X) : a.Z.CompareTo(b.Z));
            foreach ((_, int candidateX, int candidateZ) in candidates)
            {
                var cornered = new SquareKey(
                    SquareGeometry.SnapDown(candidateX - rules.Span / 2, rules.Snap),
                    SquareGeometry.SnapDown(candidateZ - rules.Span / 2, rules.Snap));
                // A square reaching past what the scene read is skipped here; a larger radius with
                // a wider scene may still take it.
                if (!scene.Covers(cornered)) continue;
                WildVerdict test = scene.Check(cornered);
                if (!test.Ok) continue;
                centreX = candidateX;
                centreZ = candidateZ;
                square = cornered;
                verdict = test;
                return true;
            }
        }

        return false;
    }

    /// <summary>One ring's counts, with the first cause of each refusal and how long the checks took.</summary>
    private sealed class RingStats
    {
        public long Positions, DryMiddle, Valid, CheckTicks, Checks;
        public readonly Dictionary<OffenderKind, long> Refused = [];
    }

    /// <summary>A share as a percentage with one decimal, or "-" of nothing.</summary>
    private static string Pct(double part, double whole) => whole <= 0 ? "-" : (100.0 * part / whole).ToString("0.0", CultureInfo.InvariantCulture) + "%";

    /// <summary>A decimal percentile of a sorted list (nearest-rank).</summary>
    private static double Percentile(List<double> sorted, double p)
    {
        if (sorted.Count == 0) return double.NaN;
        // Nearest-rank: with 20 values, p 0.95 gives rank ceil(19) - 1 = 18, the nineteenth value.
        // The clamp keeps p 0 at the first value.
        int rank = (int)Math.Ceiling(p * sorted.Count) - 1;
        return sorted[Math.Clamp(rank, 0, sorted.Count - 1)];
    }

    private static void Print(Table table, int limit, int step, Action<string> say)
    {
        HomesteadRules rules = RulesFor(table.Unit, table.Border);
        string metres = (table.Unit * 0.5f).ToString("0.##", CultureInfo.InvariantCulture);
        string unit = $"a block is {(table.Unit == 1 ? "a voxel" : $"{table.Unit} voxels")} ({metres} m): the square is {rules.Span} voxels, {(rules.Span * 0.5f).ToString("0.#", CultureInfo.InvariantCulture)} m across";
        string border = table.Border == VillageBorderMode.CliffFoot ? "village border = its cliff foot" : "village border = the disc of its worst layout";
        say($"## unit {table.Unit} ({unit}); {border}");
        say("");
        say($"The square is {rules.Span} voxels; margins: village {rules.VillageMarginVoxels}, place {rules.PoiMarginVoxels}, road {rules.RoadMarginVoxels} from the pavement, bridge {rules.BridgeMarginVoxels}, tunnel {rules.TunnelMarginVoxels}, story {rules.StoryMarginVoxels} voxels.");
        say("");
        say("| ring | candidates | dry middle | valid | valid of all | valid of dry middle | refused first by | villages | walk p50 m | walk p95 m | none found | us / check |");
        say("|---|---|---|---|---|---|---|---|---|---|---|---|");

        long totalPositions = 0, totalDryMiddle = 0, totalValid = 0;
        var totalRefused = new Dictionary<OffenderKind, long>();
        var allWalks = new List<double>();
        int allUnreached = 0;
        for (int ring = 0; ring <= limit; ring++)
        {
            RingStats stats = table.Rings[ring];
            var walks = table.Walks.Where(w => w.Ring == ring).ToList();
            List<double> walkMetres = walks.Where(static w => w.Found).Select(static w => w.Metres).OrderBy(static m => m).ToList();
            int unreached = walks.Count(static w => !w.Found);

            totalPositions += stats.Positions;
            totalDryMiddle += stats.DryMiddle;
            totalValid += stats.Valid;
            foreach ((OffenderKind kind, long value) in stats.Refused) totalRefused[kind] = totalRefused.GetValueOrDefault(kind) + value;
            allWalks.AddRange(walkMetres);
            allUnreached += unreached;

            say($"| {ring} {WorldRings.NameOf(ring)} | {stats.Positions} | {Pct(stats.DryMiddle, stats.Positions)} | {stats.Valid} | {Pct(stats.Valid, stats.Positions)} | {Pct(stats.Valid, stats.DryMiddle)} | {Causes(stats.Refused, stats.Positions - stats.Valid)} | {walks.Count} | {Metres(Percentile(walkMetres, 0.5))} | {Metres(Percentile(walkMetres, 0.95))} | {unreached} | {Cost(stats)} |");
        }

        allWalks.Sort();
        // The totals row's cost is total ticks over total checks, not the mean of the rings'
        // costs.
        long ticks = table.Rings.Sum(static r => r.CheckTicks);
        long checks = table.Rings.Sum(static r => r.Checks);
        say($"| all | {totalPositions} | {Pct(totalDryMiddle, totalPositions)} | {totalValid} | {Pct(totalValid, totalPositions)} | {Pct(totalValid, totalDryMiddle)} | {Causes(totalRefused, totalPositions - totalValid)} | {table.Walks.Count} | {Metres(Percentile(allWalks, 0.5))} | {Metres(Percentile(allWalks, 0.95))} | {allUnreached} | {(checks == 0 ? "-" : (ticks * 1_000_000.0 / Stopwatch.Frequency / checks).ToString("0.0", CultureInfo.InvariantCulture))} |");
        say("");
        say($"(candidates every {step} voxels; \"dry middle\" counts the candidates whose middle is dry land; \"walk\" is how far past the {rules.ClaimReach} voxels of reach a player must walk from a village's door - the hall's front door - to stand within reach of the nearest valid square's middle, in metres, straight line; \"none found\" is a village with no valid square within 12,000 voxels.)");
        say("");
    }

    /// <summary>
    /// What the 'Poi' refusals are made of: per ring, how many places there are, how wide their ground is, and the share
    /// of the ring they keep a square's middle out of. Each place is counted once.
    /// </summary>
    private static void PrintPlaces(TerrainGenerator generator, int limit, Action<string> say)
    {
        int outerRadius = WorldRings.OuterRadiusVoxels(limit);
        int tileRadius = outerRadius / 1024 + 1;
        // A place can be collected from several tiles, so its site is the key that keeps it from
        // being counted twice.
        var seen = new HashSet<(int X, int Z)>();
        var extents = Enumerable.Range(0, limit + 1).Select(_ => new List<double>()).ToArray();
        var features = new List<WorldFeature>();
        for (int tz = -tileRadius; tz <= tileRadius; tz++)
        {
            for (int tx = -tileRadius; tx <= tileRadius; tx++)
            {
                // Collect is given the same list each time without clearing it here; the seen set
                // keeps earlier places from being counted again.
                generator.Features.Collect(new RectI(tx * 1024, tz * 1024, tx * 1024 + 1023, tz * 1024 + 1023), features);
                foreach (PoiFeature place in features.OfType<PoiFeature>())
                {
                    // The site is outside the disc when its squared distance is past the squared
                    // radius; the right side is done in long so it does not overflow.
                    if (place.SiteX * (long)place.SiteX + (double)place.SiteZ * place.SiteZ > (long)outerRadius * outerRadius) continue;
                    if (!seen.Add((place.SiteX, place.SiteZ))) continue;
                    extents[Math.Min(limit, WorldRings.RingAt(place.SiteX, place.SiteZ))].Add(
                        Math.Max(place.Bounds.MaxX - place.Bounds.MinX, place.Bounds.MaxZ - place.Bounds.MinZ) + 1);
                }
            }
        }

        HomesteadRules margins = RulesFor(1, VillageBorderMode.CliffFoot);
        say("## What the 'Poi' refusals are made of");
        say("");
        say($"| ring | places | per planning cell | extent p50 | extent p90 | extent max | share of the ring one place keeps a square's MIDDLE out of (its ground grown by {margins.PoiMarginVoxels} and by a square's width, places alone) |");
        say("|---|---|---|---|---|---|---|");
        for (int ring = 0; ring <= limit; ring++)
        {
            List<double> sample = extents[ring].OrderBy(static x => x).ToList();
            double inner = ring == 0 ? 0 : WorldRings.OuterRadiusVoxels(ring - 1);
            double outer = WorldRings.OuterRadiusVoxels(ring);
            double area = Math.PI * (outer * outer - inner * inner);
            // Each place is taken as a square grown by the margin on both sides and by a square's
            // width; overlap between places is not removed, so the share can pass 100%.
            double middleArea = sample.Sum(x => Math.Pow(x + 2 * margins.PoiMarginVoxels + margins.Span, 2));
            say($"| {ring} {WorldRings.NameOf(ring)} | {sample.Count} | {sample.Count * 1024.0 * 1024 / area:0.00} | {Percentile(sample, 0.5):0} | {Percentile(sample, 0.9):0} | {(sample.Count == 0 ? 0 : sample[^1]):0} | {Pct(middleArea, area)} |");
        }

        say("");
        say("(extent = the wider side of a place's Bounds - the ground it levels, its cliff skirt and its lanes - in voxels, at the default unit; the last column adds the place margin each side and a square's own width, so it is the share of the ring a place keeps a square's MIDDLE out of, before places overlap each other.)");
        say("");
    }

    private static string Metres(double metres) => double.IsNaN(metres) ? "-" : metres.ToString("0", CultureInfo.InvariantCulture);

    private static string Cost(RingStats stats) => stats.Checks == 0 ? "-" : (stats.CheckTicks * 1_000_000.0 / Stopwatch.Frequency / stats.Checks).ToString("0.0", CultureInfo.InvariantCulture);

    /// <summary>The four causes a ring's refusals fall to most, most frequent first, as percentages of what was refused.</summary>
    private static string Causes(Dictionary<OffenderKind, long> refused, long total)
    {
        // Ties on count are broken by kind, so the same counts always print in the same order.
        return total > 0 ? string.Join(", ", refused.OrderByDescending(static r => r.Value).ThenBy(static r => r.Key).Take(4).Select(r => $"{r.Key} {Pct(r.Value, total)}")) : "-";
    }

    internal static int Nearest(string[] args)
    {
        // --wild nearest seed x z [blocks=2] [worst] [nostory | save=file]
        if (args.Length < 5 || !int.TryParse(args[2], out int seed) || !int.TryParse(args[3], out int cx) || !int.TryParse(args[4], out int cz))
        {
            Console.WriteLine(Usage);
            return 2;
        }

        var words = args.Skip(5).ToList();
        string? storyComplaint = TakeStoryWords(words, out StoryMode storyMode, out string? savePath);
        if (storyComplaint != null)
        {
            Console.WriteLine("--wild nearest: " + storyComplaint);
            return 2;
        }
        int unit = 1;
        var border = VillageBorderMode.CliffFoot;
        foreach (string token in words)
        {
            if (token.Equals("blocks=2", StringComparison.OrdinalIgnoreCase)) unit = 2;
            else if (token.Equals("worst", StringComparison.OrdinalIgnoreCase)) border = VillageBorderMode.WorstLayout;
            else
            {
                Console.WriteLine("--wild nearest: do not know '" + token + "'");
                return 2;
            }
        }

        HomesteadRules rules = RulesFor(unit, border);
        TerrainGenerator generator = Prepare(seed, out double prepSeconds);
        string? storyError = PrepareStory(generator, seed, storyMode, savePath, out IReadOnlyList<IWildSource>? story, out string sources);
        if (storyError != null)
        {
            Console.WriteLine("--wild nearest: " + storyError);
            return 2;
        }

        Console.WriteLine($"Nearest valid square to ({cx}, {cz}) on seed {seed}: a block is {unit} voxel(s), village border {border}, square {rules.Span} voxels ({rules.Span * 0.5f:0} m). Content: {Paths.ContentRoot}. Rivers ready in {prepSeconds:F1} s.");
        Console.WriteLine($"The story's country: {sources}.");
        var timer = Stopwatch.StartNew();
        // The nearest search uses a fixed step of 16 voxels, finer than the census default of 64.
        if (!NearestValid(generator, rules, cx, cz, 16, out int bx, out int bz, out SquareKey square, out WildVerdict verdict, story))
        {
            Console.WriteLine("None within 12,000 voxels.");
            return 1;
        }

        double mx = square.MinX + rules.Span / 2.0, mz = square.MinZ + rules.Span / 2.0;
        double distance = Math.Sqrt(Math.Pow(mx - cx, 2) + Math.Pow(mz - cz, 2));
        Console.WriteLine(FormattableString.Invariant($"VALID SQUARE: corner (min x, min z) = ({square.MinX}, {square.MinZ}); it runs to ({square.MinX + rules.Span - 1}, {square.MinZ + rules.Span - 1}); middle ({mx:0.#}, {mz:0.#}) (found from the candidate point ({bx}, {bz})); {distance:0} voxels ({distance * 0.5:0} m) from the point; found in {timer.Elapsed.TotalSeconds:F1} s."));
        Console.WriteLine($"Dry land {verdict.DryShare * 100:0}% (needs {rules.MinDryShare * 100:0}%).");
        // Within 80% of reach the player can claim from the point itself.
        if (distance <= rules.ClaimReach * 0.8)
            Console.WriteLine($"STAND where you are ({cx}, {cz}), right-click with the deed in hand, and drag the square to the corner above (or press the arrows until it is green).");
        else
        {
            // Otherwise the player is placed on the line from the point to the middle, half the
            // reach short of the middle. With distance 100 and reach 40, t is 0.8, leaving 20
            // voxels to the middle.
            double t = (distance - rules.ClaimReach * 0.5) / distance;
            int sx = (int)Math.Round(cx + (mx - cx) * t), sz = (int)Math.Round(cz + (mz - cz) * t);
            Console.WriteLine($"STAND near ({sx}, {sz}) - the square's middle is {Math.Sqrt(Math.Pow(mx - sx, 2) + Math.Pow(mz - sz, 2)):0} voxels from there, inside the {rules.ClaimReach} of reach - right-click with the deed in hand and drag the square to the corner above.");
        }

        return 0;
    }

    /// <summary>A settlement's walk to its nearest valid square, in metres, with its door and the square's corner.</summary>
    internal sealed record Walk(string Village, int Ring, double Metres, bool Found, int DoorX, int DoorZ, int CornerX, int CornerZ, double ToMiddleMetres);

    /// <summary>One unit's and one border's numbers: a row per ring and the walks from every settlement.</summary>
    private sealed class Table
    {
        public readonly int Unit;
        public readonly VillageBorderMode Border;
        public readonly RingStats[] Rings;
        public readonly List<Walk> Walks;

        public Table(int unit, VillageBorderMode border, int rings)
        {
            Unit = unit;
            Border = border;
            // One row per ring 0..rings, so the rings index runs from 0 to the limit.
            Rings = Enumerable.Range(0, rings + 1).Select(_ => new RingStats()).ToArray();
            Walks = [];
        }
    }
}
