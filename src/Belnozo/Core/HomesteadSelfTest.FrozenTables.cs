/*
 * Shared fixtures and small helpers for the homestead self-test checks. The fixtures are static
 * tables built once when the type initialises: structure and house sets, expected save keys, seam
 * and section listings, JSON options, and recorded counts and hashes. The helpers build placement
 * contexts, judge one building against a road or obstacle, drive claims, and reach private game
 * members by reflection. Helpers taking a `ref` struct read the calling check's locals, so the
 * check must fill the fields a helper reads before calling it. Static dictionaries such as
 * `_drySquares`, `_bareSquares` and `HomeSlopes`, and the `_specialProblem` string, are shared by
 * every check in the class.
 */
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
    private const int ReachSlack = 2;

    /// <summary>An 11x8x9 hall.</summary>
    private static readonly StructureDefinition BalloonHall = new()
    {
        Name = "pp_hall",
        SizeX = 11,
        SizeY = 8,
        SizeZ = 9
    };

    private static readonly object BalloonGate = new();

    /// <summary>
    /// One structure name per catalogue listing, in catalogue order, captured once at type
    /// initialisation; `Select` keeps duplicates.
    /// </summary>
    private static readonly string[] PlanNames = HomesteadPlans.Catalogue.Select(listing => listing.Structure).ToArray();

    /// <summary>
    /// Two houses with the same 11x8x9 size, differing only by name; `RoadWords` and
    /// `ObstacleWords` judge a single "hall" against this set.
    /// </summary>
    private static readonly HousePlans Halls = new(new[] { HouseDef("hall", 11, 8, 9, true), HouseDef("hall_b", 11, 8, 9, true) });

    /// <summary>
    /// Default serializer options: properties keep their declared names, enums are written as
    /// numbers and nulls are written.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions NoOptions = new();

    private static readonly Dictionary<int, SquareKey[]> _drySquares = new();

    private static readonly Dictionary<int, SquareKey[]> _bareSquares = new();

    /// <summary>
    /// Top-level save keys known without homesteads; `NewSaveKeys` holds the homestead keys, so the
    /// two lists together give the full key set.
    /// </summary>
    private static readonly string[] BaseSaveKeys = ["dungeons", "pois", "homes", "homesBought", "homesFiled", "travel", "explored", "posts", "vehicles", "learned", "townBoards", "townJobs", "playedSeconds", "merchants", "merchantClock", "achievements", "achievementCounts", "bossesFelled", "quests", "wreckChest", "storySites", "storyTown", "ambush", "fightPoint", "graves", "mapMarker", "spawn", "bedsExplained", "updatesSeen", "slot", "slotName", "version", "name", "savedAt", "seed", "uiScale", "viewChunks", "player", "camera", "equipment", "hotbarSelected", "inventory", "inventorySlots", "hotbar", "hotbarItems", "drops", "spears", "blocks", "resources", "crops"];

    private static readonly string[] NewSaveKeys = ["homesteads", "homesteadPlans", "homesteadOwed", "homesteadsHeldMost"];

    /// <summary>
    /// Each entry gives a method name, its parameter list as source text (empty for a parameterless
    /// method), a task tag and a flag.
    /// </summary>
    private static readonly (string Method, string Parameters, string Add, bool Subtract)[] Seams = [("OpenClaim", "", "C1", true), ("InstallHomesteads", "VoxelWorld world", "K1", true), ("HomesteadOfficeOpened", "", "C1", true), ("OnDeedRequested", "Villager person", "D", true), ("OnlineBuyDeed", "Villager person, ref bool handled", "O1", false), ("OnOwedRequested", "Villager person", "C1", true), ("HomesteadsBuilt", "", "C1", true), ("WireHomesteadEdit", "", "E1", false), ("WireHomesteadBalloon", "", "B1", false), ("HomesteadClosed", "Screen screen", "C1", true), ("TickHomesteadWorks", "float dt", "K1", true), ("TickHomesteadAudit", "float dt", "A1", true)];

    /// <summary>
    /// Each section pairs a display name with its runner method, the file holding it and its task
    /// tag, in listing order.
    /// </summary>
    private static readonly (string Name, string Method, string File, string TaskLine)[] Sections = [("Homesteads (contract)", "RunContract", "HomesteadSelfTest.cs", "P0"), ("Homestead wild", "RunWild", "HomesteadSelfTest.Wild.cs", "L0"), ("Homestead deed", "RunDeed", "HomesteadSelfTest.Deed.cs", "D"), ("Homestead engine", "RunEngine", "HomesteadSelfTest.Engine.cs", "K1"), ("Drafter", "RunDrafter", "HomesteadSelfTest.Drafter.cs", "R1"), ("Homestead claim", "RunClaim", "HomesteadSelfTest.Claim.cs", "C1"), ("Homestead edit", "RunEdit", "HomesteadSelfTest.Edit.cs", "E1"), ("Homestead buildings", "RunBuildings", "HomesteadSelfTest.Buildings.cs", "E2"), ("Homestead roads", "RunRoads", "HomesteadSelfTest.Roads.cs", "E3a"), ("Homestead plots", "RunPlots", "HomesteadSelfTest.Plots.cs", "E3b"), ("Homestead walls", "RunWalls", "HomesteadSelfTest.Walls.cs", "E3c"), ("Drafting table", "RunDraftingTable", "HomesteadSelfTest.DraftingTable.cs", "R2"), ("Homestead balloon", "RunBalloon", "HomesteadSelfTest.Balloon.cs", "B1"), ("Homestead audit", "RunAudit", "HomesteadSelfTest.Audit.cs", "A1"), ("Homestead dials", "RunDials", "HomesteadSelfTest.Dials.cs", "Q1")];

    /// <summary>
    /// Each entry pairs a command-line flag with a short name, the file handling it and its task
    /// tag.
    /// </summary>
    private static readonly (string Flag, string Name, string File, string TaskLine)[] Flags = [("--wild", "Wild", "HomesteadCli.Wild.cs", "L0"), ("--homesteadcost", "Cost", "HomesteadCli.Cost.cs", "K1"), ("--homesteadshot", "Shot", "HomesteadCli.Shot.cs", "C1"), ("--drafters", "Drafters", "HomesteadCli.Drafters.cs", "R2")];

    private static readonly DeedGround DeedFloor = new();

    private static readonly string[] BenchWords = ["TOWN NEEDS", "MAIN QUESTS", "ACHIEVEMENTS", "CLEARING", "PLAY XP", "HOMESTEAD"];

    private static readonly string[] DrafterOutfitIds = ["villager_drafter_head", "villager_drafter_jacket", "villager_drafter_legs", "villager_drafter_boots"];

    /// <summary>
    /// Indented camelCase output with enums as strings and null properties dropped; `ParityJson`
    /// below uses identical settings but is a separate instance.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions TableLayoutJson = new() { WriteIndented = true, PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase, Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }, DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };

    private static readonly System.Text.Json.JsonSerializerOptions ParityJson = new() { WriteIndented = true, PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase, Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }, DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };

    /// <summary>
    /// A recorded element count and 64-bit hash for each named bench scene, keyed by the scene's
    /// description.
    /// </summary>
    private static readonly (string name, int count, ulong hash)[] PoiBenchGolden = [("standing, plain view", 10693, 4071952898917547068UL), ("standing, turned and zoomed", 10135, 6011569715465020294UL), ("a building held", 11067, 10961011922293375901UL), ("a tower held", 10934, 9652794633482509675UL), ("a prop held", 10731, 11723367467067034236UL), ("a wide prop held", 10758, 6496327913891776556UL), ("a wall being drawn", 11053, 9255708211682120804UL), ("a gate being placed", 10708, 13611435587677536304UL), ("a ruin", 10735, 2011196355759828476UL), ("a crowd past the detail budget", 20759, 14577057966172255882UL), ("an empty place", 64, 2223681184871320202UL), ("one hall", 438, 4546548115268746020UL)];

    /// <summary>
    /// Built at type initialisation; `ToDictionary` throws on a repeated `Id`, so a duplicate asset
    /// id fails the whole type's initialisation.
    /// </summary>
    private static readonly Dictionary<string, AssetBlueprint> ParityMap = ParityAssets().ToDictionary(a => a.Id);

    /// <summary>
    /// A rectangle as x, y, width, height, so its right edge is 524 + 948 = 1472 and its bottom 88
    /// + 800 = 888.
    /// </summary>
    private static readonly (float X, float Y, float W, float H) RealHole = (524, 88, 948, 800);

    private static readonly object EngineGate = new();

    private static readonly Dictionary<string, (int X, int Z, int Size, int Roll)> HomeSlopes = [];

    /// <summary>
    /// Same size as `BalloonHall`, under a different name, so the two checks never share a
    /// structure name.
    /// </summary>
    private static readonly StructureDefinition PlotsHall = new()
    {
        Name = "pl_hall",
        SizeX = 11,
        SizeY = 8,
        SizeZ = 9
    };

    /// <summary>
    /// Reports no anchor at any coordinate.
    /// </summary>
    private static readonly Func<int, int, bool> AdviceNoAnchor = (_, _) => false;

    private static readonly int RoadsReachWanted = 4;

    private static readonly string[] SpecialShippedLayouts = ["large--all-buildings", "village-layout-1-2", "village-layout-1", "village-layout-1-3", "small--blacksmith--weap-mer", "small--blacksmith--weap-mer--copy"];

    /// <summary>
    /// The first four shipped layouts in the same order; the two "small" layouts are shipped but
    /// have no place in the preference.
    /// </summary>
    private static readonly string[] SpecialLayoutPreference = ["large--all-buildings", "village-layout-1-2", "village-layout-1", "village-layout-1-3"];

    private static string _specialProblem = "";

    private static readonly HomesteadRules WildBook = HomesteadRules.Default;

    /// <summary>
    /// Five rows per seed: four with edits at key counts 40000, 3000, 6000 and 8000, and one
    /// without edits at 0 keys. For each seed the 3000 and 6000 rows carry the same digest. The
    /// seeds include `int.MinValue` and `int.MaxValue`.
    /// </summary>
    private static readonly (int Seed, bool Edits, int Keys, ulong TraceDigest)[] InstanceGolden = [(0, true, 40000, 3820048497923246775UL), (0, true, 3000, 10669159798273502556UL), (0, true, 6000, 10669159798273502556UL), (0, true, 8000, 17860662070610233955UL), (0, false, 0, 10050238544629499975UL), (1, true, 40000, 3784313902807715754UL), (1, true, 3000, 12548516459152506362UL), (1, true, 6000, 12548516459152506362UL), (1, true, 8000, 8632620252863854701UL), (1, false, 0, 8271709285956780686UL), (77, true, 40000, 15191556700422188435UL), (77, true, 3000, 10797979627714746197UL), (77, true, 6000, 10797979627714746197UL), (77, true, 8000, 14750888157930153560UL), (77, false, 0, 326868593819225430UL), (4242, true, 40000, 15838159485445660240UL), (4242, true, 3000, 17870842137450714743UL), (4242, true, 6000, 17870842137450714743UL), (4242, true, 8000, 13553147812731051861UL), (4242, false, 0, 1091390396016206743UL), (-5, true, 40000, 9042828836366529380UL), (-5, true, 3000, 7273186103701928136UL), (-5, true, 6000, 7273186103701928136UL), (-5, true, 8000, 16081253997558552389UL), (-5, false, 0, 12492936981026495062UL), (20260821, true, 40000, 5884479179006402096UL), (20260821, true, 3000, 9032583153983724443UL), (20260821, true, 6000, 9032583153983724443UL), (20260821, true, 8000, 15893292060066152129UL), (20260821, false, 0, 18413085804443355689UL), (20260904, true, 40000, 12799143880871005920UL), (20260904, true, 3000, 6786673435421181570UL), (20260904, true, 6000, 6786673435421181570UL), (20260904, true, 8000, 7670533028236942059UL), (20260904, false, 0, 10323439384229541435UL), (-2147483648, true, 40000, 17351525674907000183UL), (-2147483648, true, 3000, 3524915899684332793UL), (-2147483648, true, 6000, 3524915899684332793UL), (-2147483648, true, 8000, 2628367602248022646UL), (-2147483648, false, 0, 6575586057388310049UL), (2147483647, true, 40000, 17388697460806666912UL), (2147483647, true, 3000, 10116672428239627482UL), (2147483647, true, 6000, 10116672428239627482UL), (2147483647, true, 8000, 2438130363298299320UL), (2147483647, false, 0, 14513639702887119647UL), (557494309, true, 40000, 13549800536106038029UL), (557494309, true, 3000, 165844184348006644UL), (557494309, true, 6000, 165844184348006644UL), (557494309, true, 8000, 17497150858737020939UL), (557494309, false, 0, 18171314361028614275UL), (829987108, true, 40000, 18305476919069004893UL), (829987108, true, 3000, 574073313834382013UL), (829987108, true, 6000, 574073313834382013UL), (829987108, true, 8000, 2507254792707979290UL), (829987108, false, 0, 15161723064839904402UL)];

    /// <summary>
    /// True only when the first claimer holds exactly twice the deed price (a price of 50 needs 100
    /// coins) and its record's JSON text equals the text saved before, so any field change fails.
    /// </summary>
    private static bool KeptWhole(ref fbs locals)
    {
        if (locals.host.Player.Coins != locals.price * 2 || locals.rig.Record.ToJson() != locals.before)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Same test as `KeptWhole`, but on the third claimer's host, rig and saved text only.
    /// </summary>
    private static bool KeptWholeThird(ref fbs locals)
    {
        if (locals.host3.Player.Coins != locals.price * 2 || locals.rig3.Record.ToJson() != locals.before3)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// The rounding of the distance is left to `SquareGeometry.Reported`.
    /// </summary>
    internal static string DeskTooNear(double apart, int wanted)
    {
        return $"TOO NEAR THE PROPERTY DESK - {SquareGeometry.Reported(apart)} BLOCKS, NEEDS {wanted}";
    }

    /// <summary>
    /// Copies the listed fields from an edit context built on an empty record and replaces only
    /// `NaturalHeight`; any property not listed keeps its default.
    /// </summary>
    internal static PlacementContext CtxWithHeight(Func<int, int, int> height)
    {
        PlacementContext basis = EditCtx(EditRec(Array.Empty<Lattice>()));
        return new PlacementContext
        {
            Record = basis.Record, Rules = basis.Rules, Standable = basis.Standable, NaturalHeight = height, AssetOf = basis.AssetOf, Placeable = basis.Placeable, Plans = basis.Plans
        };
    }

    /// <summary>
    /// Treats (100, 100) as the desk and scans offsets from -400 to 400 in steps of `rules.Snap`,
    /// which must be positive or the loops never end. Any spot nearer the desk than the chosen one,
    /// or equally near but earlier in z-then-x order, that stands proves the choice wrong. Squared
    /// distances use `long` to avoid overflow.
    /// </summary>
    internal static bool NearestStationStands(PlacementContext c, HomesteadPlan p, BalloonStation chosen, out string why)
    {
        why = "";
        HomesteadRules rules = c.Rules;
        int step = rules.Snap;
        // Squared distance of the chosen station from the desk; for (130, 100) this is 900.
        long chose = (((long)chosen.X - 100) * ((long)chosen.X - 100)) + (((long)chosen.Z - 100) * ((long)chosen.Z - 100));
        for (int dz = -400; dz <= 400; dz += step)
        {
            for (int dx = -400; dx <= 400; dx += step)
            {
                long tick = ((long)dx * dx) + ((long)dz * dz);
                // Skips spots farther than the choice, and ties that come at or after it in
                // z-then-x order. With chosen (130, 100), offset (30, 0) ties at 900 with dx 30 >=
                // 30, so it is skipped as the choice itself, while (0, -30) ties with dz below 0
                // and is still tested.
                if (tick >= chose && (tick != chose || (dz >= chosen.Z - 100 && (dz != chosen.Z - 100 || dx >= chosen.X - 100))))
                {
                    continue;
                }

                // Spots inside the minimum desk distance are never candidates, compared in squared
                // form.
                if (tick < (long)rules.StationFromDesk * rules.StationFromDesk)
                {
                    continue;
                }

                // A null result from `StationWords` means the spot stands.
                string? challenger = StationWords(c, p, 100 + dx, 100 + dz);
                if (challenger == null)
                {
                    why = $"a spot at ({100 + dx}, {100 + dz}), nearer than ({chosen.X}, {chosen.Z}), stands";
                    return false;
                }
            }
        }

        // Only reached when no earlier spot stands; the chosen spot must then stand itself.
        if (StationWords(c, p, chosen.X, chosen.Z) != null)
        {
            why = "the chosen spot does not stand";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Starts from a fresh plan each call, lets the caller fill it, and returns whatever
    /// `HomesteadPlacement.Validate` returns.
    /// </summary>
    internal static PlacementFailure? ValidatePlan(PlacementContext c, Action<HomesteadPlan> make)
    {
        HomesteadPlan p = new();
        make(p);
        return HomesteadPlacement.Validate(c, p);
    }

    /// <summary>
    /// A floor height from 100 to 115: the masked mix keeps only four bits. For x = 4, z = 8: 28 +
    /// 104 + 5 + 3 = 140, and 140 &amp; 15 = 12, giving 112. Negative coordinates still land in
    /// range because the mask applies to the two's-complement value.
    /// </summary>
    internal static int BowlFloor(int x, int z)
    {
        return 100 + (((x * 7) + (z * 13) + ((x >> 2) * 5) + ((z >> 3) * 3)) & 0xF);
    }

    /// <summary>
    /// Six buildings at fixed spots; the last two take `House`'s default rotation.
    /// </summary>
    internal static PlacedBuilding[] SampleHouses()
    {
        return new[]
        {
            House("cottage_small", 60, 120, 0), House("cottage_wide", 60, 60, 2), House("house_tall", 20, 140, 1), House("house_gable", 140, 140, 0, true), House("town_hall", 100, 100), House("hp_00000000deadbeef", 30, 30)
        };
    }

    /// <summary>
    /// Ids of eight characters or fewer come back whole.
    /// </summary>
    internal static string ShortId(string id)
    {
        return id.Length <= 8 ? id : id[..8];
    }

    /// <summary>
    /// A straight stroke at x = 4120 from z = -2500 to -1500; when `halfWidth` is null the road
    /// feature's own half width is used.
    /// </summary>
    internal static IWildKeepOut TestRoad(float? halfWidth = null, OffenderKind kind = OffenderKind.Road, string label = "A ROAD")
    {
        return new WildKeepOut(KeepOutShape.Stroke(new[] { new Vector2(4120, -2500), new Vector2(4120, -1500) }, halfWidth ?? RoadFeature.HalfWidth), 75, kind, label);
    }

    /// <summary>
    /// Judges one "hall" at (x, 50) with the given rotation against the single road passed in, and
    /// returns the failure's words, or null when `Judge` returns null.
    /// </summary>
    internal static string? RoadWords(int x, int rotation, IWildKeepOut road, HomesteadRules? rules = null)
    {
        return Judge(HouseCtx(EditRec(), Halls, null, null, [road], rules), new[] { House("hall", x, 50, rotation) })?.Words;
    }

    /// <summary>
    /// Places one obstacle at (4000 + dx, -2000 + dz) and judges an unrotated hall at (50, 50)
    /// against it.
    /// </summary>
    internal static string? ObstacleWords(int dx, int dz, ObstacleKind kind, HomesteadRules? rules = null)
    {
        return Judge(HouseCtx(EditRec(), Halls, null, [new Obstacle(4000 + dx, -2000 + dz, kind)], null, rules), new[] { House("hall", 50, 50, 0) })?.Words;
    }

    /// <summary>
    /// `Take` yields fewer huts than asked when fewer cells are free.
    /// </summary>
    private static PlacedBuilding[] Huts(int count, ref fnu locals)
    {
        return locals.cells.Take(count).Select(c => House("hut", c.Item1, c.Item2)).ToArray();
    }

    /// <summary>
    /// Rebuilds the plan's index on every call, so advice always reflects the plan as passed.
    /// </summary>
    private static IReadOnlyList<string> AdviceOf(HomesteadPlan plan, PlacedBuilding candidate, ref fnv locals)
    {
        return HomesteadPlacement.AdviceFor(HomesteadPlacement.IndexOf(locals.c, plan), plan, candidate);
    }

    /// <summary>
    /// Measures from an unrotated 11x9 hall at (x, 50), around the same 4000, -2000 origin the
    /// obstacle helper uses. With inclusive edges, MaxX 10 and MinX 12 give 1; touching gives 0 and
    /// overlap a negative number.
    /// </summary>
    private static int GapToStanding(int x, ref fnv locals)
    {
        int far = locals.standingFeet.MinX;
        (_, RectI feet) = HallRects(4000, -2000, x, 50, 0, 11, 9);
        return far - feet.MaxX - 1;
    }

    /// <summary>
    /// Checks against the screen's current index and working plan, not a fresh copy.
    /// </summary>
    private static string? CandidateWords(PlacedBuilding house, ref foq locals)
    {
        return HomesteadPlacement.CheckBuildingCandidate(locals.screen.IndexForChecks, locals.screen.WorkForChecks, house);
    }

    /// <summary>
    /// A new renderer and widget set per call, on a 1920x1080 frame begun at (-1, -1) outside that
    /// area; the result is only the quads queued while `draw` ran.
    /// </summary>
    internal static int QuadsFor(Action<Widgets> draw)
    {
        UiRenderer ui = new();
        Widgets dial = new(ui);
        ui.Begin(1920, 1080);
        dial.BeginFrame(new Vector2(-1, -1));
        draw(dial);
        return ui.QuadsQueued;
    }

    /// <summary>
    /// Counts across every .cs file under the root, skipping paths with an "obj" folder. The name
    /// test runs on the raw source, but the pattern is matched only after comments are stripped,
    /// and the counts are summed over files.
    /// </summary>
    private static int TokenCount(string name, string pattern, ref fou locals)
    {
        return Directory.EnumerateFiles(locals.root, "*.cs", SearchOption.AllDirectories).Where(f => !f.Contains(Path.DirectorySeparatorChar + "obj" + Path.DirectorySeparatorChar, StringComparison.Ordinal)).Select(File.ReadAllText).Where(source => source.Contains(name, StringComparison.Ordinal)).Sum(source => Regex.Matches(StripComments(source), pattern).Count);
    }

    /// <summary>
    /// A missing method throws with its name. If more than one overload matches, `GetMethod` itself
    /// throws an ambiguous-match exception.
    /// </summary>
    private static T? CallGame<T>(object game, string name, object?[] args, ref fox locals)
    {
        return (T?)(locals.type.GetMethod(name, locals.instance) ?? throw new InvalidOperationException("Game." + name + " is gone")).Invoke(game, args);
    }

    private static void SetKeeper(object game, HomesteadKeeper keeper, ref fox locals)
    {
        (locals.type.GetField("_homesteads", locals.instance) ?? throw new InvalidOperationException("Game._homesteads is gone")).SetValue(game, keeper);
    }

    /// <summary>
    /// No constructor runs, so every field is at its default; `SetKeeper` is how a check then gives
    /// it a keeper.
    /// </summary>
    private static object BareGame(ref fox locals)
    {
        return System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(locals.type);
    }

    /// <summary>
    /// Plans the record's layout with the stored generator and resolver, packs it with the record's
    /// id, layer key and square rectangles for the span, and commits it to the live world.
    /// </summary>
    private static HomesteadWorks.Done CommitLayout(HomesteadRecord record, ref fpa locals)
    {
        return HomesteadWorks.Commit(locals.world, new HomesteadWorks.Prepared(record.Id, record.LayerKey, HomesteadPlanner.Plan(record, locals.g, locals.plain), record.SquareRects(locals.span)));
    }

    /// <summary>
    /// A key counts as illegible when `after` lacks it or its stamp has no bit in the LOS revision
    /// mask; keys that appear only in `after` are ignored.
    /// </summary>
    internal static HashSet<(int X, int Z)> Illegible(Dictionary<(int X, int Z), ulong> before, Dictionary<(int X, int Z), ulong> after)
    {
        HashSet<(int X, int Z)> illegible = [];
        foreach ((int X, int Z) key in before.Keys.Where(key => !after.TryGetValue(key, out ulong stamp) || (stamp & VoxelWorld.LosRevisionMask) == 0))
        {
            illegible.Add(key);
        }

        return illegible;
    }

    /// <summary>
    /// Passes only when the deed count and homestead count match and every record is still at
    /// revision 1; otherwise it reports both counts and returns what `Say` returns.
    /// </summary>
    private static bool Unchanged(ClaimHost host, int deeds, int homesteads, string label)
    {
        if (host.Deeds != deeds || host.Keeper.Count != homesteads || !host.Keeper.All.All(r => r.Revision == 1))
        {
            return Say($"    after '{label}': {host.Deeds} deeds (was {deeds}), {host.Keeper.Count} homesteads (was {homesteads})");
        }

        return true;
    }

    /// <summary>
    /// Advances the host clock by 60 before each claim so successive foundings differ in time,
    /// throws on any refusal, and adds play XP only when the claim says it pays.
    /// </summary>
    private static void Found(ref fpg locals)
    {
        locals.host.NowUtc += 60;
        HomesteadOffice.ClaimResult result = HomesteadOffice.Claim(locals.host, ClaimScene(locals.host), locals.a);
        if (!result.Ok)
        {
            throw new InvalidOperationException("the founding was refused: " + result.Line);
        }

        if (result.PaysXp)
        {
            locals.xp += PlayXp.ForHomestead(PlayXpRules.Default);
        }
    }

    /// <summary>
    /// Stands the host `away` blocks along X from the desk at height 130; `slack` is 0 when
    /// omitted.
    /// </summary>
    private static void StandAt(float away, [Optional, DefaultParameterValue(0f)] float slack, ref fpi locals)
    {
        locals.host.Feet = new Vector3(locals.deskX + away, 130f, locals.deskZ);
        locals.host.ReachSlack = slack;
    }

    /// <summary>
    /// True only for exactly one homestead, holding two squares at revision 2, with the deed count
    /// unchanged and nothing owed.
    /// </summary>
    private static bool GrewOnce(ref fpi locals)
    {
        return locals.host.Keeper.Count == 1 && locals.host.Keeper.Get(locals.id).Squares.Count == 2 && locals.host.Keeper.Get(locals.id).Revision == 2 && locals.host.Deeds == locals.deeds && locals.host.Keeper.Owed.IsEmpty;
    }

    /// <summary>
    /// Boxes the square at (0, minZ) with size 200 and measures its gap to the road's stroke.
    /// </summary>
    private static double RoadGap(int minZ, ref fpy locals)
    {
        return SquareGeometry.GapStroke(new SquareKey(0, minZ).Box(200), locals.road, 3);
    }

    // The locals the helpers above share with the checks that call them, passed by ref.

    /// <summary>Two claimers, each with its land, what its record read before and the price of a deed.</summary>
    private struct fbs
    {
        /// <summary>
        /// `host`, `rig` and `before` belong to one claimer; `host3`, `rig3` and `before3` belong
        /// to the other, and `price` is shared by both.
        /// </summary>
        public ClaimHost host, host3;
        public EditRig rig, rig3;
        public string before, before3;
        public int price;
    }

    /// <summary>The free cells huts are stood on.</summary>
    private struct fnu { public List<(int, int)> cells; }

    /// <summary>The context advice is asked in and the feet of the house already standing.</summary>
    private struct fnv { public PlacementContext c; public RectI standingFeet; }

    /// <summary>The edit screen whose working plan a candidate is judged against.</summary>
    private struct foq { public HomesteadScreen screen; }

    /// <summary>The source folder tokens are counted under.</summary>
    private struct fou { public string root; }

    /// <summary>The game's type and the flags its private members are found by.</summary>
    private struct fox { public Type type; public System.Reflection.BindingFlags instance; }

    /// <summary>The live world, its generator, the plans a layout is planned with and the square's span.</summary>
    private struct fpa { public VoxelWorld world; public TerrainGenerator g; public IPlanResolver plain; public int span; }

    /// <summary>The claimer, the square it founds on and the play XP the foundings paid.</summary>
    private struct fpg { public ClaimHost host; public SquareKey a; public int xp; }

    /// <summary>The claimer, its desk, its homestead and the deeds it held.</summary>
    private struct fpi { public ClaimHost host; public int deskX, deskZ; public string id; public int deeds; }

    /// <summary>The road's centre line a square's gap is measured to.</summary>
    private struct fpy { public IReadOnlyList<Vector2> road; }
}
