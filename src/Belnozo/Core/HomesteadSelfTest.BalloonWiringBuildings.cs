using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;
using static Belnozo.World.Weather;
using LiteNetLib;
using LiteNetLib.Utils;
using Silk.NET.OpenGL;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
    // ---- the shed's wiring (HR57; AREA M cells 1-3) ------------------------

    private static int BalloonWiring()
    {
        // THE HIRE IS A COIN DOOR (HR57; AREA M cells 1-3): the coin-door table lists
        // HomesteadOffice.Hire.cs as GATED, and the file spends exactly once under TrySpend, answers
        // the fight question before it spends, finds a spot before the coin leaves, and reads its
        // price from the book. The count is what keeps a second way to spend coin (or an uncounted
        // pay by GiveCoins) from slipping in without this check going red.
        int n = BalloonCheck("THE HIRE IS A COIN DOOR THE FIGHT CHECK COUNTS (HR57, FightCommerceSelfTest): the table of every place that spends or pays coin lists HomesteadOffice.Hire.cs as GATED with one spend, one pay and the fight question; the file spends exactly once and pays exactly once, asks the fight question BEFORE it looks at the purse, finds a spot BEFORE it spends, and reads the price from the book (no 2,500 of its own)", () =>
        {
            string table = Read("Core", "FightCommerceSelfTest.cs");
            string hireFile = CodeOnly(Read("Core", "HomesteadOffice.Hire.cs"));
            // The pattern ties the row to exactly (1, 1, 1, "GATED": one spend, one pay, one fight
            // question. A row with other counts does not match and goes red.
            if (!System.Text.RegularExpressions.Regex.IsMatch(table,
                    "\\[\"Belnozo/Core/HomesteadOffice\\.Hire\\.cs\"\\]\\s*=\\s*\\(1,\\s*1,\\s*1,\\s*\"GATED"))
                return Say("    the coin-door table has no GATED row (1 spend, 1 pay, 1 fight question) for HomesteadOffice.Hire.cs");
            // Occurrences counts text in comment-stripped code, so a TrySpend named only in a
            // comment is not counted.
            if (Occurrences(hireFile, "TrySpend(") != 1)
                return Say($"    Hire.cs spends in {Occurrences(hireFile, "TrySpend(")} places, want one");
            // The one GiveCoins is the refund of a hire. A second one would be a pay the coin-door
            // table does not count.
            if (Occurrences(hireFile, "GiveCoins(") != 1)
                return Say($"    Hire.cs pays in {Occurrences(hireFile, "GiveCoins(")} places, want one (the hire taken back)");
            if (Occurrences(hireFile, ".FightHolds") < 1)
                return Say("    Hire.cs asks no fight question");
            // Each Ordered call checks that the first text comes before the second in the file.
            // The third argument is the message printed when it does not.
            if (!Ordered(hireFile, ".FightHolds", "Keeper.Get(id)", "the fight question is asked after the land is looked at") ||
                !Ordered(hireFile, ".FightHolds", "TrySpend(", "the purse is asked before the fight is") ||
                !Ordered(hireFile, "ChooseStation(", "TrySpend(", "the coin is spent before a spot for the station is found") ||
                !Ordered(hireFile, "WouldKeep(", "TrySpend(", "the coin is spent before the keeper has said it would keep the record") ||
                !Ordered(hireFile, "TrySpend(", "Keeper.Upsert(next)", "the record is filed before the coin is spent") ||
                !Pins(hireFile, ("host.Rules.BalloonHire", "the price is not the book's")))
                return false;
            // The book's hire price is the only one; the old 2,500 stays gone.
            if (System.Text.RegularExpressions.Regex.IsMatch(hireFile, "\\b2_?500\\b|2,500"))
                return Say("    the hire has a price of its own (2,500) in its code");
            return true;
        });

        // THE STORY READS A TOWN'S BALLOON AND NEVER THE LAND'S (HR57): the way home takes the
        // nearest TOWN pilot (TravelKeeper.NearestVillagePilot), the nearest TOWN the captain has
        // seen (KnownTowns) and the nearest TOWN balloon (IsHomesteadBalloon is consulted BEFORE
        // the measurement, so a land's balloon is skipped rather than measured and dropped); the
        // story bot walks to a town's pilot; and no file of the story or the bot reads the whole
        // flight list.
        n += BalloonCheck("THE STORY READS A TOWN'S BALLOON AND NEVER THE LAND'S (HR57): LEATHER AND STONE's way home takes the nearest TOWN pilot, the nearest TOWN the captain has seen and the nearest TOWN balloon, and the story bot walks to a town's pilot - none of them reads TravelKeeper.IsPilot, the whole flight list (Known) or every scenery balloon; no file of the story reads the flight list but through KnownTowns", () =>
        {
            string story = CodeOnly(Read("Core", "Intro", "GameLeatherStone.cs"));
            string bot = CodeOnly(Read("Core", "StoryBot", "GameStoryBot.cs"));
            // MethodBody returns an empty string when the member is missing. Each cut below is
            // checked for that first, so a missing member reads as a FLOOR failure rather than a
            // pass.
            string waytHome = MethodBody(story, "private void TickTheWayHome(");
            if (waytHome.Length == 0) return Say("    FLOOR: the story's way home (TickTheWayHome) could not be found");
            if (!Pins(waytHome, ("TravelKeeper.NearestVillagePilot(_villagers", "the way home does not take the nearest TOWN pilot")))
                return false;
            if (waytHome.Contains("IsPilot", StringComparison.Ordinal))
                return Say("    the way home reads every pilot");
            string towns = MethodBody(story, "NearestKnownTown((int X, int Z, string Name)? not)");
            if (towns.Length == 0) return Say("    FLOOR: the story's nearest town (NearestKnownTown) could not be found");
            if (!Pins(towns, ("_travel.KnownTowns", "the nearest town the captain has seen is not read from the towns alone")))
                return false;
            // The negative lookahead lets _travel.KnownTowns through but catches the bare
            // _travel.Known list and any Known followed by another name.
            if (System.Text.RegularExpressions.Regex.IsMatch(towns, @"_travel\.Known\b(?!Towns)"))
                return Say("    the nearest town reads the whole flight list");
            string balloon = MethodBody(story, "private Vector3? TheBalloonNear(");
            if (balloon.Length == 0) return Say("    FLOOR: the story's balloon (TheBalloonNear) could not be found");
            // The filter is BEFORE the measurement: a land's balloon is skipped rather than
            // measured and dropped.
            if (!Pins(balloon, ("TravelKeeper.IsHomesteadBalloon(vehicle)", "the balloon the story points out may be a homestead's")))
                return false;
            // IsHomesteadBalloon must come before FlatMetres in the text. That way a land's
            // balloon is skipped before the distance is worked out.
            if (!Ordered(balloon, "TravelKeeper.IsHomesteadBalloon(vehicle)", "WolfPack.FlatMetres(vehicle.Position, near)",
                    "a homestead's balloon is skipped after it is measured"))
                return false;
            if (!Pins(bot, ("TravelKeeper.NearestVillagePilot(_villagers", "the story bot does not walk to a TOWN pilot")))
                return false;
            if (bot.Contains("Where(TravelKeeper.IsPilot)", StringComparison.Ordinal))
                return Say("    the story bot still takes any pilot");
            // Every file of Core/Intro (the story's own files) and Core/StoryBot is read, and a
            // reader of the whole flight list goes red.
            foreach (string file in Directory.EnumerateFiles(
                         Path.Combine(SourceRoot(), "Core", "Intro"), "*.cs"))
            {
                // Self-test files are passed over, because they quote the forbidden patterns as
                // text.
                if (file.Contains("SelfTest", StringComparison.Ordinal)) continue;
                string code = CodeOnly(File.ReadAllText(file));
                if (System.Text.RegularExpressions.Regex.IsMatch(code, @"_travel\.Known\b(?!Towns)"))
                    return Say("    " + Path.GetFileName(file) + " reads the whole flight list (the land's stop included)");
            }
            // Core/StoryBot gets the same whole-folder sweep as Core/Intro. Only the top folder is
            // read, because no SearchOption is given.
            foreach (string file in Directory.EnumerateFiles(
                         Path.Combine(SourceRoot(), "Core", "StoryBot"), "*.cs"))
            {
                if (file.Contains("SelfTest", StringComparison.Ordinal)) continue;
                string code = CodeOnly(File.ReadAllText(file));
                if (System.Text.RegularExpressions.Regex.IsMatch(code, @"_travel\.Known\b(?!Towns)"))
                    return Say("    " + Path.GetFileName(file) + " reads the whole flight list (the land's stop included)");
            }
            return true;
        });

        // THE GAME'S AND THE SERVER'S WIRING MEAN WHAT THEY SAY (HR57; AREA M cell 1): the OWNED
        // LAND page's HIRE A BALLOONIST runs the office's hire (online it is an ask of kind Hire),
        // the land is laid again ONLY WHEN a hire happened, a station MOVED on the edit is laid
        // again and saved, the map is told the owner's own stops, and the world's travel keeper is
        // given the owner's stations for this world's generator alone. ONLINE the town state's
        // Stations list is put through AdoptServerStops, never RestoreFrom. The dialogue offers
        // passage to every pilot. The SERVER hires through the same office, takes the hire back
        // when the write fails, and hangs the fares on the land.
        n += BalloonCheck("THE GAME'S AND THE SERVER'S WIRING MEAN WHAT THEY SAY (HR57): the OWNED LAND page's HIRE A BALLOONIST runs the office's hire (online it is an ask of kind Hire) and lays the land again when it hired; a station moved on the edit is laid again; the map is given the owner's stops; the world's travel keeper is given the land's stations for THIS world's generator alone; the online union takes the server's villages and no more; the pilot still offers passage to everyone; the server hires through the same office, takes the hire back when its write fails, and hangs the fares on the land", () =>
        {
            string balloon = CodeOnly(Read("Core", "GameHomesteads.Balloon.cs"));
            if (!Pins(balloon,
                    ("partial void WireHomesteadBalloon()", "the seam has no body"),
                    // The moved station is heard and the map is told the owner's own stops.
                    ("_properties.HireRequested += HireABalloonist;", "the page's hire is not heard"),
                    ("_homestead.StationMoved +=", "a station moved on the edit is not heard"),
                    ("_map.HomesteadStops = LandStopsNow;", "the map is not given the owner's stops"),
                    // A keeper per WORLD: the owner's stations are only given for this game's own
                    // generator.
                    ("TravelKeeper.StationsOfTheGame = generator => ReferenceEquals(generator, _world?.Generator)", "the travel keeper is not given the land for this world alone")))
                return false;
            // The two pins are looked for only between the StationMoved subscription and the map
            // line, so they must sit in the moved-station handler and not elsewhere in the file.
            if (!Pins(Between(balloon, "_homestead.StationMoved +=", "_map.HomesteadStops"),
                    ("_homesteadLaying.Enqueue(PrepareHomestead(record));", "a moved station is not laid again"),
                    ("_homesteadSaveDue = true;", "a moved station is not saved")))
                return false;
            string hired = MethodBody(balloon, "private void HireABalloonist(string id)");
            if (!Pins(hired,
                    ("if (Online)", "the hire does not tell online from single player"),
                    // Online the hire is an ask of kind Hire.
                    ("OnlineLandAsk(HsAskKind.Hire, id)", "online the hire is not an ask of kind Hire"),
                    // Single player runs the office's own hire on the game's own host.
                    ("HomesteadOffice.Hire(HomesteadHostNow, id", "single player does not run the office's hire on its own host"),
                    // The land is laid again ONLY if the hire happened; the page carries the line.
                    ("if (outcome.Ok)", "the land is laid again even when nothing was hired"),
                    ("PrepareHomestead(outcome.Record!)", "a hire does not lay the land again"),
                    ("RefreshLandPage(outcome.Line);", "the page is not told what the office said")))
                return false;
            // This only checks that the Online test comes before the single-player hire in the
            // text.
            if (!Ordered(hired, "if (Online)", "HomesteadOffice.Hire(HomesteadHostNow", "single player's hire runs before the online arm is asked"))
                return false;
            // ONLINE the town state's Stations list is the union of the server's villages and no
            // more: it is put through AdoptServerStops, never RestoreFrom - RestoreFrom takes the
            // whole list, so a land's stop came back first and became the SERVER's village.
            {
                // CodeOnly strips comments first, so a comment naming RestoreFrom does not turn
                // this red.
                string apply = MethodBody(CodeOnly(Read("Core", "GameOnlineHomes.cs")),
                    "private void ApplyTownState(TownState state)");
                if (apply.Length == 0) return Say("    FLOOR: the online town state (ApplyTownState) could not be found");
                // The state fails if it does not adopt through AdoptServerStops, or if RestoreFrom
                // appears anywhere in the method. Either one is enough.
                if (!Pins(apply, ("_travel.AdoptServerStops(",
                            "the union of the server's villages is not the keeper's own")) ||
                    apply.Contains("RestoreFrom(", StringComparison.Ordinal))
                    return Say("    the town state is put through RestoreFrom: a land's stop could come back a village");
            }
            // The dialogue offers passage to every pilot.
            if (!Pins(CodeOnly(Read("Core", "DialogueScreen.cs")),
                    ("if (TravelKeeper.IsPilot(villager))", "a homestead's pilot does not offer passage")))
                return false;
            // THE SERVER'S WIRING: ServerHomesteads.Hire.cs answers the owner's ask through OnHire
            // and hires through the shared office, taking the hire back when the write fails;
            // GameHost hangs the fares on the land; ServerTravel.Request asks a village the player
            // has been to first, then the owner's station, then judges the departure.
            {
                string serverHire = CodeOnly(ServerSource("ServerHomesteads.Hire.cs"));
                string serverTravel = CodeOnly(ServerSource("ServerTravel.cs"));
                string serverGame = CodeOnly(ServerSource("GameHost.Homesteads.cs"));
                // The server pins are exact text, down to spacing and parameter names. A rename in
                // the server files turns this red until the pin is updated.
                if (!Pins(serverHire,
                        ("partial void OnHire(Session s, HsAsk ask, ref HsResult? answer) => answer = Hire(s, ask);", "the seam O1 left is not answered"),
                        ("Mine(s, ask, out var refusal)", "the hire is not the owner's at the revision they heard"),
                        ("HomesteadOffice.Hire(host, before.Id)", "the server does not hire through the shared office"),
                        ("CommitHost(s, host, [after], [])", "the land and the character are not written together"),
                        ("HomesteadOffice.UndoHire(host, before)", "a write that fails is not taken back"),
                        ("travel.HangHomesteads(() => Keeper)", "the fares are not hung on the land")))
                    return false;
                if (!Pins(serverGame,
                        ("Homesteads.HangBalloons(Towns.Travel);", "the host does not hang the fares on the land")))
                    return false;
                string request = MethodBody(serverTravel, "public TownResult Request(Session s, in TownRequest request)");
                if (request.Length == 0) return Say("    FLOOR: the server's flight request could not be found");
                if (!Pins(request,
                        ("ts.Stops.TryGetValue((request.X, request.Z), out string? stop)", "a village a player has been to is not the first destination"),
                        ("OwnStation(s, request.X, request.Z)", "a homestead is not a destination of its owner's"),
                        ("_keeper.StationNear(feet, StationReach)", "a homestead's basket is not a place to depart from")))
                    return false;
                // All three pins must be present and in this order: the visited village, then the
                // owner's station, then the departure spot.
                return Ordered(request, "ts.Stops.TryGetValue", "OwnStation(s, request.X, request.Z)", "the land's stop is asked before the villages")
                    && Ordered(request, "OwnStation(s, request.X, request.Z)", "_keeper.StationNear(feet, StationReach)", "the departure is judged before the destination");
            }
        });

        // THE BOOK'S BALLOON DIALS ARE READ OR THEY ARE LIES (house rule): the four dials that do
        // real things (BalloonHire, StationFromDesk, StationBuildingClear, StationRoadClear) are
        // read by the code they belong to in a REAL source file - self-test files are not
        // consulted, so a test never counts as a reader.
        n += BalloonCheck("THE BOOK'S FOUR BALLOON DIALS ARE READ BY THE CODE THEY BELONG TO (house rule: a dial on the Gamemaker's page that does nothing is a lie): BalloonHire by the hire and the OWNED LAND page's button, StationFromDesk, StationBuildingClear and StationRoadClear by the station's rules - each in non-test code, never a literal copy", () =>
        {
            string root = SourceRoot();
            // Build output under obj and every SelfTest file are left out, so neither generated
            // code nor a test can count as a reader of a dial.
            var the = Directory.EnumerateFiles(root, "*.cs", SearchOption.AllDirectories)
                .Where(f => !f.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}", StringComparison.Ordinal)
                    && !Path.GetFileName(f).Contains("SelfTest", StringComparison.Ordinal))
                .ToDictionary(f => Path.GetRelativePath(root, f).Replace('\\', '/'),
                    f => CodeOnly(File.ReadAllText(f)));
            // A dial may be read as Rules., rules. or Current. followed by its name. A home file
            // that is missing from the map counts as not reading it.
            foreach ((string dial, string[] homes) in new (string, string[])[]
            {
                ("BalloonHire", new[] { "Core/HomesteadOffice.Hire.cs", "Core/PropertiesScreen.cs" }),
                ("StationFromDesk", new[] { "World/Homesteads/HomesteadPlacement.Station.cs" }),
                ("StationBuildingClear", new[] { "World/Homesteads/HomesteadPlacement.Station.cs" }),
                ("StationRoadClear", new[] { "World/Homesteads/HomesteadPlacement.Station.cs" }),
            })
                foreach (string home in homes)
                    if (!the.TryGetValue(home, out string? code) || !(code.Contains("Rules." + dial, StringComparison.Ordinal)
                            || code.Contains("rules." + dial, StringComparison.Ordinal)
                            || code.Contains("Current." + dial, StringComparison.Ordinal)))
                        return Say($"    {home} does not read the dial {dial} from the book");
            return true;
        });

        // THE WIRING CHECKS CUT A MEMBER OUT OF A FILE BY ITS BRACES, NOT BY THE NAME OF THE METHOD
        // THAT FOLLOWS IT: MethodBody cuts a member from its declaration to the brace that closes
        // its first block, whatever comes after - strings, verbatim strings, characters and
        // lambdas handled; a member that is not there is nothing. The check is tolerance of order.
        n += BalloonCheck("THE WIRING CHECKS CUT A MEMBER OUT OF A FILE BY ITS BRACES, NOT BY THE NAME OF THE METHOD THAT FOLLOWS IT (review B1, m6): a member is cut from its declaration to the brace that closes its first block, whatever comes after it, with a brace in a string, a verbatim string or a character, and a lambda inside, not counted for or against; a member that is not there is nothing; so another package reordering or renaming a neighbour cannot turn a pin of this package red", () =>
        {
            // The fixture has a closing brace in a string, a character literal, a verbatim string
            // with a doubled quote, and a lambda. Each is a way a naive brace count would end the
            // member too early.
            string fixture = "class A { void First() { var s = \"}\"; var c = '}'; var v = @\"a\"\"}\"; Run(() => { Inner(); }); } void Second() { Other(); } }";
            string first = MethodBody(fixture, "void First()");
            string second = MethodBody(fixture, "void Second()");
            // The strings, the character and the verbatim string each hold a '}', and the lambda
            // adds a nested pair. A correct cut ignores all of them and stops at the brace that
            // closes First.
            if (first != "void First() { var s = \"}\"; var c = '}'; var v = @\"a\"\"}\"; Run(() => { Inner(); }); }")
                return Say("    the first member was cut as '" + first + "'");
            if (second != "void Second() { Other(); }")
                return Say("    the second member was cut as '" + second + "'");
            // A member that is not declared must come back empty, not as a stray slice of the
            // file.
            if (MethodBody(fixture, "void Missing()").Length != 0)
                return Say("    a member that is not there was cut out");
            // The order does not turn it: reorder the two members and the first is the same cut.
            string reordered = "class A { void Second() { Other(); } void First() { var s = \"}\"; var c = '}'; var v = @\"a\"\"}\"; Run(() => { Inner(); }); } }";
            // Say is reached only when the reordered cut differs, so the check is true exactly
            // when both orders give the same text.
            return MethodBody(reordered, "void First()") == first || Say("    the member is cut differently when its neighbours are in another order");
        });
        return n;
    }

    // ---- the shed's buildings glue (HR57; AREA M cells 17-19) ---------------

    internal static int RunBuildings()
    {
        // Every section runs and adds to the count. The skipped count is reported once, after all
        // of them.
        int n = BuildingsLand() + BuildingsRules() + BuildingsOffice() + BuildingsScreen() + BuildingsWorld() + BuildingsWiring();
        if (_buildingsSkipped > 0)
            Console.WriteLine($"  (BW_HS_ONLY is set: {_buildingsSkipped} checks of this section were SKIPPED - a red-proof run, not a clean one)");
        // The skipped count is reset so a second run in the same process starts from zero.
        _buildingsSkipped = 0;
        return n;
    }

    /// <summary>A check of the buildings section; BW_HS_ONLY (parts split by '|') runs only the
    /// checks whose name holds one of its parts and counts the rest as skipped.</summary>
    private static int BuildingsCheck(string name, Func<bool> test)
    {
        // With BW_HS_ONLY unset or empty, every check runs. Matching ignores case and is by
        // substring, so "land" picks every check whose name contains LAND.
        string? only = Environment.GetEnvironmentVariable("BW_HS_ONLY");
        if (!string.IsNullOrEmpty(only)
            && !only.Split('|').Any(part => name.Contains(part, StringComparison.OrdinalIgnoreCase)))
        {
            _buildingsSkipped++;
            // A skipped check adds nothing to the count and is not run at all.
            return 0;
        }
        return Check(name, test);
    }

    private static StructureDefinition HouseDef(string name, int sizeX = 11, int sizeY = 8, int sizeZ = 9, bool door = true)
    {
        // The default 11x8x9 matches the sizes HallRects assumes by default.
        var def = new StructureDefinition { Name = name, SizeX = sizeX, SizeY = sizeY, SizeZ = sizeZ };
        if (door)
            def.Ops.Add(new StructureOp
            {
                Op = "box", Material = "DOOR",
                X0 = sizeX - 1, X1 = sizeX - 1,
                Y0 = 1, Y1 = 2,
                Z0 = sizeZ / 2, Z1 = sizeZ / 2,
            });
        return def;
    }

    private static PlacementContext HouseCtx(HomesteadRecord record, IPlanResolver plans,
        Func<int, int, bool>? standable = null, IReadOnlyList<Obstacle>? obstacles = null,
        IReadOnlyList<IWildKeepOut>? strokes = null, HomesteadRules? rules = null,
        Func<int, int, int>? land = null) => new()
    {
        Record = record,
        Rules = rules ?? ClaimBook,
        Standable = standable ?? ((_, _) => true),
        NaturalHeight = land,
        Obstacles = obstacles ?? Array.Empty<Obstacle>(),
        Strokes = strokes ?? Array.Empty<IWildKeepOut>(),
        AssetOf = ParityOf,
        Placeable = _ => true,
        Plans = plans,
    };

    private static PlacedBuilding House(string plan, int x, int z, int rotation = 0, bool suspended = false) =>
        new() { Plan = plan, X = x, Z = z, Rotation = (byte)rotation, Suspended = suspended };

    private static PlacementFailure Judge(PlacementContext context, params PlacedBuilding[] houses) =>
        HomesteadPlacement.Validate(context, new HomesteadPlan { Buildings = houses.ToList() });

    /// <summary>The world footprint of a hall and the 3x3 step outside its door, for a building
    /// placed at (x, z) from the founder's corner at the given rotation.</summary>
    private static (RectI, RectI) HallRects(int founderX, int founderZ, int x, int z, int rotation, int sizeX = 11, int sizeZ = 9)
    {
        int centerX = founderX + x;
        int centerZ = founderZ + z;
        // Odd rotations swap width and depth. With the default 11x9, rotation 1 gives a 9-wide,
        // 11-deep body.
        int width = (rotation & 1) == 0 ? sizeX : sizeZ;
        int depth = (rotation & 1) == 0 ? sizeZ : sizeX;
        // Integer halving centres the body on (x, z). With founder (0, 0), a house at (20, 20) and
        // rotation 0, the body is x 15-25 and z 16-24.
        int minX = centerX - width / 2;
        int minZ = centerZ - depth / 2;
        RectI body = RectI.FromSize(minX, minZ, width, depth);
        // For sizeZ 9, across is 4 (9 - 1 - 4), the door's offset measured from the other side
        // once the body is turned.
        int across = sizeZ - 1 - sizeZ / 2;
        switch (rotation & 3)
        {
            case 0:
                // In the rotation 0 example, the 3x3 step is x 26-28 and z 19-21: one block past
                // the +X face, centred on the door row z 20.
                return (body, new RectI(body.MaxX + 1, minZ + sizeZ / 2 - 1, body.MaxX + 3, minZ + sizeZ / 2 + 1));
            case 1:
                return (body, new RectI(minX + across - 1, body.MaxZ + 1, minX + across + 1, body.MaxZ + 3));
            case 2:
                return (body, new RectI(body.MinX - 3, minZ + across - 1, body.MinX - 1, minZ + across + 1));
            default:
                // Rotation 3 puts the step three blocks beyond MinZ, mirroring rotation 1, which
                // puts it beyond MaxZ.
                return (body, new RectI(minX + sizeZ / 2 - 1, body.MinZ - 3, minX + sizeZ / 2 + 1, body.MinZ - 1));
        }
    }

    private static SavedPlan KeptPlan(string name = "MY HOUSE", int length = 8) =>
        PlayerPlans.Make(TableCottage(length), name, 0L, out string? why)
        ?? throw new InvalidOperationException("the fixture cottage was refused as a plan: " + why);

    /// <summary>Runs the body with the player's building shelf pointed at a temporary folder.</summary>
    private static bool WithShelf(Func<string, bool> body)
    {
        string shelf = TableTemp("shelf");
        string? before = Paths.PlayerBuildingsOverride;
        // The override is set before the body runs, and the value it held before is put back in
        // finally, even when the body throws.
        Paths.PlayerBuildingsOverride = shelf;
        try
        {
            return body(shelf);
        }
        finally
        {
            Paths.PlayerBuildingsOverride = before;
            // The temporary shelf is deleted after the override is restored.
            TableClean(shelf);
        }
    }

    /// <summary>Runs the body with the given rules adopted as the book, restoring the book after.</summary>
    private static T WithBook<T>(HomesteadRules rules, Func<T> body)
    {
        HomesteadRules before = HomesteadBook.Current;
        HomesteadBook.Adopt(rules);
        try
        {
            return body();
        }
        finally
        {
            // The previous book is adopted again in finally, so a failing check cannot leave its
            // rules in force for later checks.
            HomesteadBook.Adopt(before);
        }
    }

    private static string CodeOf(params string[] parts) => StripComments(Read(parts));

    /// <summary>The source without its line and block comments; strings, verbatim strings and
    /// characters are copied as they stand.</summary>
    private static string StripComments(string source)
    {
        var sb = new System.Text.StringBuilder(source.Length);
        int i = 0;
        while (i < source.Length)
        {
            char c = source[i];
            // A line comment is dropped up to, but not including, its newline, so line structure
            // is kept.
            if (c == '/' && i + 1 < source.Length && source[i + 1] == '/')
            {
                while (i < source.Length && source[i] != '\n') i++;
            }
            else if (c == '/' && i + 1 < source.Length && source[i + 1] == '*')
            {
                i += 2;
                while (i + 1 < source.Length && (source[i] != '*' || source[i + 1] != '/')) i++;
                i += 2;
            }
            else if (c == '"' || c == '\'')
            {
                // A string is treated as verbatim only when '@' comes immediately before the
                // quote. That covers @"..." but not $@"..." with its $ first.
                bool verbatim = c == '"' && i > 0 && source[i - 1] == '@';
                sb.Append(c);
                i++;
                while (i < source.Length)
                {
                    char d = source[i];
                    sb.Append(d);
                    i++;
                    // In a regular string or character, a backslash copies the next character too,
                    // so an escaped quote does not end the literal.
                    if (!verbatim && d == '\\' && i < source.Length)
                    {
                        sb.Append(source[i]);
                        i++;
                    }
                    else if (verbatim && d == '"' && i < source.Length && source[i] == '"')
                    {
                        sb.Append('"');
                        i++;
                    }
                    else if (d == c)
                    {
                        break;
                    }
                }
            }
            else
            {
                sb.Append(c);
                i++;
            }
        }
        return sb.ToString();
    }

    private static Func<int, int, int> NaturalOf(TerrainGenerator g) => g.NaturalHeight;

    /// <summary>The nearest spot to the origin of the fixture world where a small cottage's door
    /// faces a slope of at least two blocks, on dry standable land with no feature within 90
    /// blocks: (x, z, rotation, rise). Found once and kept.</summary>
    private static (int, int, int, int) SlopeSpot()
    {
        // The search is costly. Its result is cached under EngineGate, so concurrent callers share
        // one search.
        lock (EngineGate)
        {
            if (_slopeSpot is { } kept) return kept;
            TerrainGenerator world = EngineWorld();
            StructureDefinition cottage = StructureLibrary.Find("cottage_small")
                ?? throw new InvalidOperationException("cottage_small is not shipped");
            var prefab = new AuthoredPrefab(cottage, BuildStyle.ForBiome(Biome.Plains));
            Func<int, int, bool> standable = HomesteadPlacement.StandableOn(world);
            var features = new List<WorldFeature>();
            var candidates = new List<(int X, int Z)>();
            // The grid runs every 24 blocks from -2400 to 2400 on both axes: 201 x 201 = 40,401
            // candidates.
            for (int z = -2400; z <= 2400; z += 24)
                for (int x = -2400; x <= 2400; x += 24)
                    candidates.Add((x, z));

            // Squared distances are worked out in long, and the nearest candidate to the origin is
            // tried first.
            foreach ((int cx, int cz) in candidates.OrderBy(c => (long)c.X * c.X + (long)c.Z * c.Z))
            {
                for (int rotation = 0; rotation < 4; rotation++)
                {
                    (int ax, int az, int sx, int sz) = StructureFeature.Anchor(cx, cz, cottage.SizeX, cottage.SizeZ, rotation);
                    var door = StructureFeature.DoorWorld(prefab, ax, az, rotation);
                    if (!door.HasValue) continue;
                    var d = door.Value;
                    int lo = int.MaxValue, hi = int.MinValue;
                    // Nine points are sampled, one to three blocks out from the door and one block
                    // to either side. The perpendicular offset uses the absolute value of the
                    // other axis of the door's facing.
                    for (int step = 1; step <= 3; step++)
                        for (int side = -1; side <= 1; side++)
                        {
                            int h = world.NaturalHeight(
                                d.Item1 + d.Item3 * step + Math.Abs(d.Item4) * side,
                                d.Item2 + d.Item4 * step + Math.Abs(d.Item3) * side);
                            lo = Math.Min(lo, h);
                            hi = Math.Max(hi, h);
                        }
                    // The rise is the spread between the highest and lowest of the nine samples
                    // and must be at least 2.
                    if (hi - lo < 2) continue;

                    RectI lot = RectI.FromSize(ax, az, sx, sz);
                    RectI doorstep = SettlementSource.DoorstepOf(prefab, cx, cz, rotation).Value;
                    bool dry = true;
                    for (int wz = Math.Min(lot.MinZ, doorstep.MinZ); wz <= Math.Max(lot.MaxZ, doorstep.MaxZ) && dry; wz++)
                        for (int wx = Math.Min(lot.MinX, doorstep.MinX); wx <= Math.Max(lot.MaxX, doorstep.MaxX) && dry; wx++)
                            dry = standable(wx, wz) && world.NaturalHeight(wx, wz) > 95;
                    if (!dry) continue;

                    features.Clear();
                    world.Features.Collect(lot.Expanded(90), features);
                    // Any feature within 90 blocks of the lot rules the spot out.
                    if (features.Count > 0) continue;

                    _slopeSpot = (cx, cz, rotation, hi - lo);
                    return _slopeSpot.Value;
                }
            }
            // Reaching this means no candidate in the grid passed the door, dry and feature tests
            // at any rotation.
            throw new InvalidOperationException("no open dry slope near the origin of the fixture world");
        }
    }

    /// <summary>A one-square land whose founder corner sits on the 8-block grid about 100 blocks
    /// below (x, z); the houses are given relative to (x, z) and moved onto the land.</summary>
    private static HomesteadRecord LandRecord(int x, int z, params PlacedBuilding[] houses)
    {
        // Division truncates toward zero before the multiply. x = 250 gives 144, and x = 50 gives
        // -48 (-50 / 8 is -6).
        int founderX = (x - 100) / 8 * 8;
        int founderZ = (z - 100) / 8 * 8;
        var record = new HomesteadRecord
        {
            Id = "hs_e2land00001",
            Owner = 0L,
            Name = "E2 LAND",
            FounderX = founderX,
            FounderZ = founderZ,
            Squares = [new Lattice(0, 0)],
            Desk = new DeskSpot { X = 10, Z = 10 },
            Revision = 1,
        };
        for (int i = 0; i < houses.Length; i++)
        {
            PlacedBuilding house = houses[i];
            // Houses are given relative to (x, z) and shifted into the founder's frame, so the
            // record's positions are offsets from FounderX/FounderZ.
            house.X += x - founderX;
            house.Z += z - founderZ;
            record.Plan.Buildings.Add(house);
        }
        return record;
    }

    private static HomesteadPlanResolver PlainResolver(Player? player = null, params SavedPlan[] snapshots) =>
        new(player ?? new Player(), 0L, () => snapshots, null, null);

    /// <summary>The houses on the land: the planner stands what the record lays, and the record keeps what cannot
    /// stand.</summary>
    private static int BuildingsLand() => 0
        + BuildingsCheck("THE PLANNER STANDS WHAT THE RECORD LAYS AND NOTHING ELSE (HR50, HR52): of a cottage laid, a wide " +
                         "cottage set aside and a house of a plan nobody knows, the land stands exactly one building - the " +
                         "cottage, of its own plan, on the record's square - while the record keeps all three; planned again " +
                         "the land stands the same", () =>
        {
            var world = EngineWorld();
            var (sx, sz, _, _) = SlopeSpot();
            var record = LandRecord(sx, sz, House("cottage_small", 0, 0), House("cottage_wide", 60, 0, suspended: true),
                House("no_such_plan", 0, 60));
            List<StructureFeature> Stood() => HomesteadPlanner.Plan(record, world, PlainResolver())
                .OfType<StructureFeature>().ToList();
            var stood = Stood();
            if (stood.Count != 1 || stood[0].Prefab.Name != "cottage_small")
                return Say($"    the land stands {stood.Count} buildings ({string.Join(", ", stood.Select(s => s.Prefab.Name))}), not the one cottage");
            int span = HomesteadBook.Current.Span;
            var square = record.SquareRects(span)[0];
            var foot = stood[0].Footprint;
            if (foot.MinX < square.MinX || foot.MaxX > square.MaxX || foot.MinZ < square.MinZ || foot.MaxZ > square.MaxZ)
                return Say($"    the cottage stands at {foot}, off the record's square {square}");
            if (record.Plan.Buildings.Count != 3)
                return Say($"    planning left the record {record.Plan.Buildings.Count} houses of its three");
            var again = Stood();
            return again.Count == 1 && again[0].Footprint == foot && again[0].Prefab.Name == stood[0].Prefab.Name
                || Say("    the same record planned again stands another land");
        });

    /// <summary>The door's rules for a house, asked as the ghost and the door ask them (CheckBuildingCandidate): a plan
    /// nobody knows, a square full of houses and a land full of houses, each by the book.</summary>
    private static int BuildingsRules() => 0
        + BuildingsCheck("A HOUSE WHOSE PLAN NOBODY KNOWS IS NO HOUSE (HR50): against the shipped plans a house of a " +
                         "plan the catalogue does not list is refused THAT PLAN IS NOT KNOWN HERE, and a shipped cottage " +
                         "is not refused for its plan", () =>
        {
            var shipped = EditCtx(EditRec(), standable: (_, _) => true);
            var plan = new HomesteadPlan();
            string? unknown = HomesteadPlacement.CheckBuildingCandidate(HomesteadPlacement.IndexOf(shipped, plan), plan,
                House("no_such_plan", 60, 60));
            string? cottage = HomesteadPlacement.CheckBuildingCandidate(HomesteadPlacement.IndexOf(shipped, plan), plan,
                House("cottage_small", 60, 60));
            return unknown == HomesteadPlacement.PlanUnknownWords && cottage != HomesteadPlacement.PlanUnknownWords
                || Say($"    an unknown plan: '{unknown}', a shipped cottage: '{cottage}'");
        })
        + BuildingsCheck("A SQUARE AND A LAND HOLD NO MORE HOUSES THAN THE BOOK LETS THEM (HR37): with one house a square " +
                         "a second on the same square is refused THIS SQUARE HOLDS AS MANY HOUSES AS IT MAY, and with one " +
                         "house a land the second is refused THIS LAND HOLDS AS MANY HOUSES AS IT MAY; with room for two " +
                         "neither cap refuses it", () =>
        {
            var fixedPlans = new FixedPlans(BalloonHall);
            var plan = new HomesteadPlan { Buildings = [House("pp_hall", 40, 40)] };
            var second = House("pp_hall", 150, 150);
            string? Words(HomesteadRules rules)
            {
                var context = EditCtx(EditRec(), standable: (_, _) => true, rules: rules, plans: fixedPlans);
                return HomesteadPlacement.CheckBuildingCandidate(HomesteadPlacement.IndexOf(context, plan), plan, second);
            }
            string? squareFull = Words(ClaimBook with { MaxBuildingsPerSquare = 1 });
            string? landFull = Words(ClaimBook with { MaxBuildings = 1 });
            string? room = Words(ClaimBook with { MaxBuildingsPerSquare = 2, MaxBuildings = 2 });
            return squareFull == HomesteadPlacement.HouseSquareFullWords && landFull == HomesteadPlacement.HousesFullWords
                   && room != HomesteadPlacement.HouseSquareFullWords && room != HomesteadPlacement.HousesFullWords
                || Say($"    one to a square: '{squareFull}', one to a land: '{landFull}', room for two: '{room}'");
        });
}
