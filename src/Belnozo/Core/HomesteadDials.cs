using System.Text.Json;
using Belnozo.Rendering;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

/// <summary>A page's groups of dials, under a title each (HR267), in the order the page lists them.</summary>
/// <param name="Id">The group's name in lowercase, "more" being MORE_LAND: the stable ID the title is found by.</param>
/// <param name="Name">The group's title as the page draws it.</param>
/// <param name="Mark">The icon the page draws beside the title (HR1117).</param>
/// <param name="Blurb">A sentence under the title saying what this group is for; the page does not wrap what it draws (HR199), so a line must fit in columns.</param>
/// <param name="Dials">The dials the group holds.</param>
internal sealed record DialGroup(string Id, string Name, Icon Mark, string Blurb, IReadOnlyList<HomesteadDial> Dials);

/// <summary>
/// The land book's own lists of dials, group by group (HR267), and the one extra the spec gives none to (HR268).
/// </summary>
internal static class HomesteadDials
{
    /// <summary>Every HomesteadRules field the book leaves out, each with the reason why.</summary>
    public static readonly IReadOnlyDictionary<string, string> Exempt = new Dictionary<string, string>
    {
        ["HomesteadXp"] =
            "the founding pays PlayXpRules.Homestead (HR74), which is the PLAY XP page's row; nothing reads the book's own "
            + "field, so a dial for it would do nothing",
    };

    /// <summary>The groups the page lists (HR267), top to bottom; every dial sits in exactly one.</summary>
    public static readonly IReadOnlyList<DialGroup> Groups = Build();

    /// <summary>Every dial the book shows, text, pickers, switch and pick, in the order the page lists them.</summary>
    public static readonly IReadOnlyList<HomesteadDial> All;

    /// <summary>
    /// Both lists are made once, on first use of this class, and never change after that; every
    /// dial belongs to exactly one group and appears once in All.
    /// </summary>
    static HomesteadDials()
    {
        // All is filled here rather than in its own initializer because it reads Groups. Its order
        // is group by group, top to bottom, the same order the page shows.
        All = [.. Groups.SelectMany((DialGroup g) => g.Dials)];
    }

    /// <summary>
    /// This is only shorthand for building a dial. A step of 0 and a null list of values are passed
    /// on unchanged, as a dial that sets neither.
    /// </summary>
    static HomesteadDial D(string name, string label, DialUnit unit, string note,
        int step = 0, int[]? values = null, string? unitText = null)
        => new(name, label, unit, note, step, values, unitText);

    /// <summary>The book's contents, the way the spec's land spec lists them (HR267), each under its IDS_* group.</summary>
    static IReadOnlyList<DialGroup> Build()
    {
        // The side steps a square comes in: EVERY side is one of these times its BlocksPerPatch (the square's snap), so the set
        // is the valid sizes for values 1, 2, 4 and 8 alike (HR200) - each its snap times one of these.
        int[] snaps = [1, 2, 4, 8, 16, 32, 64];

        // The order of this list is the order of the groups on the page, and it also gives each
        // dial its group number below.
        List<DialGroup> built =
        [
            // THE SQUARE (IDS_GROUP_SIZE): what a square is (HR18), the unit every length is in, its one size, and its cap (HR107).
            new("square", "THE SQUARE",
                Belnozo.Rendering.Icon.Block,
                "HOW BIG A CLAIM IS. EVERY LENGTH THE SPEC GIVES IS IN BLOCKS AND GOES THROUGH THE UNIT BELOW, SO ONE "
                + "NUMBER MOVES THEM ALL.",
                [
                D(nameof(HomesteadRules.VoxelsPerBlock), "A BLOCK IS", DialUnit.Count,
                    "1 IS THE SETTLED RULING: A BLOCK IS ONE WORLD BLOCK, HALF A METRE. 2 READS A BLOCK AS A METRE AND "
                    + "DOUBLES EVERY LENGTH IN BLOCKS - AND RESIZES LAND ALREADY CLAIMED.",
                    step: 1, unitText: "VOXELS"),
                D(nameof(HomesteadRules.SquareBlocks), "A SQUARE'S SIDE", DialUnit.Blocks,
                    "THE SIDE OF ONE SQUARE: 200 X 200 BLOCKS IN THE SPEC. IT STAYS A WHOLE NUMBER OF CORNER SNAPS AND LAND "
                    + "SAMPLES, SO A PRESS MOVES IT TO THE NEXT SIZE THAT FITS."),
                D(nameof(HomesteadRules.Snap), "CORNERS SNAP TO", DialUnit.Voxels,
                    "A CLAIMED SQUARE'S CORNER STANDS ON A MULTIPLE OF THIS. A REQUEST OFF THE GRID IS REFUSED. THE SQUARE'S "
                    + "SIDE FOLLOWS IT.",
                    values: snaps),
                D(nameof(HomesteadRules.SpMaxSquares), "MOST SQUARES (SOLO)", DialUnit.Count,
                    "THE MOST SQUARES ONE HOMESTEAD MAY HOLD IN SINGLE PLAYER. A DEED BUYS ONE SQUARE, AND SQUARES JOIN EDGE "
                    + "TO EDGE.",
                    step: 25, unitText: "SQUARES"),
                D(nameof(HomesteadRules.OnlineMaxSquares), "MOST SQUARES (ONLINE)", DialUnit.Count,
                    "THE MOST SQUARES ONE HOMESTEAD MAY HOLD ONLINE. THE SERVER REFUSES A CLAIM PAST IT WHOLE.",
                    step: 10, unitText: "SQUARES"),
            ]),

            // HOW FAR FROM THINGS (IDS_GROUP_MARGIN): the wild test (HR22). A provisional spec figure each (HR22), set plainly.
            new("margins", "HOW FAR FROM THINGS",
                Belnozo.Rendering.Icon.Ruin,
                "THE WILD TEST. A SQUARE IS GREEN ONLY WHERE NOTHING NAMED HERE COMES NEARER THAN ITS MARGIN, MEASURED FROM "
                + "THE SQUARE'S EDGE TO THE THING'S DRAWN EDGE.",
                [
                D(nameof(HomesteadRules.VillageMargin), "FROM A VILLAGE", DialUnit.Blocks,
                    "THE LEAST FROM A VILLAGE'S BORDER - AND FROM ANYTHING THAT STANDS WITH IT."),
                D(nameof(HomesteadRules.PoiMargin), "FROM A PLACE", DialUnit.Blocks,
                    "THE LEAST FROM A PLACE (A POINT OF INTEREST), A PIER, OR A BUILDING STANDING OUTSIDE A VILLAGE."),
                D(nameof(HomesteadRules.RoadMargin), "FROM A ROAD", DialUnit.Blocks,
                    "THE LEAST FROM A ROAD'S PAVED EDGE (SEE A ROAD'S HALF-WIDTH BELOW)."),
                D(nameof(HomesteadRules.BridgeMargin), "FROM A BRIDGE", DialUnit.Blocks,
                    "THE LEAST FROM A BRIDGE."),
                D(nameof(HomesteadRules.TunnelMargin), "FROM A TUNNEL", DialUnit.Blocks,
                    "THE LEAST FROM A TUNNEL."),
                D(nameof(HomesteadRules.TravelMargin), "FROM A TRAVEL STRUCTURE", DialUnit.Blocks,
                    "THE LEAST FROM A TRAVEL STRUCTURE STILL TO COME. THE SPEC GIVES NO FIGURE FOR IT: THE ROAD'S IS USED."),
                D(nameof(HomesteadRules.StoryMargin), "FROM THE STORY'S LAND", DialUnit.Blocks,
                    "THE LEAST FROM THE STORY'S COUNTRY: THE GROUND ITS SCENES CLEAR, ITS CAMP AND THE LANDING BEACH."),
                D(nameof(HomesteadRules.UnknownMargin), "FROM ANYTHING ELSE", DialUnit.Blocks,
                    "THE LEAST FROM A FEATURE THESE RULES DO NOT NAME. DEFAULT DENY: A THING NOBODY LISTED KEEPS YOU AWAY."),
                D(nameof(HomesteadRules.InstanceMargin), "FROM DUNGEON COPIES", DialUnit.Voxels,
                    "ONLINE ONLY: THE LEAST FROM THE GROUND THE SERVER KEEPS FOR DUNGEON COPIES. AT 0 A SQUARE MAY TOUCH IT "
                    + "BUT NOT RUN INTO IT."),
                D(nameof(HomesteadRules.EdgeMargin), "FROM THE WORLD'S EDGE", DialUnit.Voxels,
                    "A SQUARE'S CORNERS MUST STAND THIS FAR INSIDE THE LAST RING OF THE WORLD.",
                    step: 8),
                D(nameof(HomesteadRules.RoadHalfWidth), "A ROAD'S HALF-WIDTH", DialUnit.Voxels,
                    "WHERE A ROAD'S EDGE IS DRAWN, FROM ITS MIDDLE: 3 IS THE PAVED EDGE, 27 WOULD COUNT THE WIDEST SHOULDER TOO.",
                    step: 5),
                D(nameof(HomesteadRules.VillageBorder), "A VILLAGE'S BORDER", DialUnit.Pick,
                    "CLIFF: THE LINE THE SPAWN FENCE ALREADY TREATS AS THE VILLAGE'S EDGE, FOLLOWED BEARING BY BEARING. DISC: "
                    + "THE WORST LAYOUT'S CIRCLE ROUND THE WELL - WIDER AND SIMPLER."),
            ]),

            // THE LAND ITSELF (IDS_GROUP_LAND): the land gate (HR90), one shared rule.
            new("land", "THE LAND ITSELF",
                Belnozo.Rendering.Icon.Floor,
                "THE LAND GATE. WHAT THE GROUND INSIDE A SQUARE MUST BE LIKE - HOW MUCH MAY BE WATER OR UNSTANDABLE - AND "
                + "HOW FINELY IT IS CHECKED.",
                [
                D(nameof(HomesteadRules.MinDryShare), "LEAST DRY LAND", DialUnit.Percent,
                    "A SQUARE MUST BE AT LEAST THIS MUCH DRY LAND. THE REST MAY BE WATER.", step: 5),
                D(nameof(HomesteadRules.MaxUnstandableShare), "MOST CHASM OR BREACH", DialUnit.Percent,
                    "THE MOST OF A SQUARE THAT MAY BE GROUND NOBODY CAN STAND ON - A CHASM OR A BREACH.", step: 5),
                D(nameof(HomesteadRules.SampleStride), "LAND SAMPLED EVERY", DialUnit.Voxels,
                    "THE LAND IS JUDGED AT ONE POINT EVERY THIS MANY VOXELS. FINER COSTS MORE TO CHECK. THE SQUARE'S SIDE "
                    + "FOLLOWS IT.",
                    values: snaps),
            ]),

            // CLAIMING (IDS_GROUP_CLAIMING): the claim popup (HR213) and the desk a claim founds (HR113).
            new("claiming", "CLAIMING",
                Belnozo.Rendering.Icon.Deed,
                "THE CLAIM POPUP, AND THE DESK A CLAIM FOUNDS.",
                [
                D(nameof(HomesteadRules.ClaimReach), "HOW FAR TO PLACE IT", DialUnit.Voxels,
                    "HOW FAR FROM THE PLAYER'S FEET THE SQUARE'S MIDDLE MAY BE PUT.", step: 8),
                D(nameof(HomesteadRules.PatchExtent), "LAND PICTURE REACHES", DialUnit.Voxels,
                    "HOW FAR ROUND THE PLAYER THE POPUP'S PICTURE OF THE REAL LAND REACHES.", step: 16),
                D(nameof(HomesteadRules.PatchQuadBudget), "LAND PICTURE BUDGET", DialUnit.Quads,
                    "HOW MANY OF THE INTERFACE'S QUADS THE LAND PICTURE MAY USE. THE DETAIL IT IS DRAWN IN FOLLOWS THE "
                    + "BUDGET: A SMALLER ONE DRAWS COARSER.", step: 4_096),
                D(nameof(HomesteadRules.DeskSearch), "DESK SEARCH", DialUnit.Voxels,
                    "HOW FAR FROM A NEW HOMESTEAD'S MIDDLE THE LAND OFFICE LOOKS FOR LEVEL GROUND TO SET THE PROPERTY DESK.", step: 4),
                D(nameof(HomesteadRules.DeskReserve), "DESK KEEPS CLEAR", DialUnit.Voxels,
                    "HOW MUCH GROUND IS KEPT FREE ROUND THE DESK.", step: 1),
                D(nameof(HomesteadRules.ClaimCooldown), "BETWEEN CLAIMS", DialUnit.Seconds,
                    "ONLINE: THE LEAST TIME BETWEEN ONE ACCOUNT'S CLAIMS.", step: 10),
                D(nameof(HomesteadRules.ClaimTimeout), "CLAIM CHECK WAITS", DialUnit.Seconds,
                    "ONLINE: HOW LONG THE SERVER WAITS TO HAVE THE LAND READY TO JUDGE A CLAIM ON.", step: 10),
            ]),

            // MORE LAND (IDS_GROUP_MORE): adding to land (HR113), founding more, and the switch that opens it online (HR23).
            new("more", "MORE LAND",
                Belnozo.Rendering.Icon.Map,
                "ADDING TO LAND, FOUNDING MORE, AND THE SWITCH THAT OPENS IT ONLINE.",
                [
                D(nameof(HomesteadRules.SecondHomesteadGap), "A SECOND HOMESTEAD", DialUnit.Blocks,
                    "A NEW HOMESTEAD MUST STAND THIS FAR FROM EVERY SQUARE OF THE OWNER'S OTHERS."),
                D(nameof(HomesteadRules.OnlinePlayerGap), "FROM ANOTHER PLAYER", DialUnit.Blocks,
                    "ONLINE: ANOTHER ACCOUNT'S LAND MUST STAND THIS FAR FROM A CLAIM."),
                D(nameof(HomesteadRules.OnlineMaxSpan), "WIDEST HOMESTEAD", DialUnit.Blocks,
                    "ONLINE: A HOMESTEAD'S BOUNDING BOX MAY BE NO WIDER OR DEEPER THAN THIS."),
                D(nameof(HomesteadRules.OnlineMaxHomesteads), "MOST HOMESTEADS", DialUnit.Count,
                    "ONLINE: HOW MANY HOMESTEADS ONE ACCOUNT MAY HOLD. THE SPEC GIVES NO FIGURE - THIS ONE IS THE BUILD'S.",
                    step: 1),
                D(nameof(HomesteadRules.OnlineLapseDays), "UNSEEN LAPSES AFTER", DialUnit.Days,
                    "ONLINE: DAYS AN OWNER MAY STAY AWAY BEFORE THE HOMESTEAD IS RELEASED. NEVER IS THE DEFAULT.",
                    values: [0, 1, 3, 7, 14, 30, 60, 90, 180, 365, 730, 1825, 3650]),
                D(nameof(HomesteadRules.OnlineOpen), "ONLINE LAND", DialUnit.Switch,
                    "THE ONLINE SWITCH. SHUT: THE ONLINE GAME SHOWS NO DEED LINE AND REFUSES EVERY LAND REQUEST. SINGLE "
                    + "PLAYER IS NEVER SHUT."),
            ]),

            // PRICES AND RATES (IDS_GROUP_PRICES): what a deed and a station cost, what a deed is, and a plan's wall stone (HR25, HR29, HR33).
            // The drafter's lesson and plan prices (HR29) are his CATALOGUE's, in code, not this page's.
            new("prices", "PRICES AND RATES",
                Belnozo.Rendering.Icon.Coin,
                "WHAT THINGS COST. THE DRAFTER'S LESSON AND PLAN PRICES ARE HIS CATALOGUE'S, IN CODE - SEE DRAFTED PLANS.",
                [
                D(nameof(HomesteadRules.DeedPriceDefault), "A LAND DEED COSTS", DialUnit.Coin,
                    "THE DEED'S PRICE UNTIL A PRICE IS SET ON THE ITEM ITSELF IN THE PORTAL, WHICH THEN WINS OVER THIS.",
                    step: 250),
                D(nameof(HomesteadRules.DeedStack), "DEEDS IN A STACK", DialUnit.Count,
                    "HOW MANY DEEDS STACK IN ONE SLOT OF THE BAG."),
                D(nameof(HomesteadRules.BalloonHire), "A BALLOONIST COSTS", DialUnit.Coin,
                    "THE FEE TO HIRE A BALLOONIST AT THE PROPERTY DESK.", step: 250),
                D(nameof(HomesteadRules.WallStonePer10Blocks), "STONE PER 10 BLOCKS", DialUnit.Stone,
                    "THE STONE A WALL COSTS FOR EVERY TEN BLOCKS OF LINE. EACH DRAWN CELL PAYS ITS SHARE OF IT, SO A BIGGER "
                    + "UNIT MEANS LESS A CELL.", step: 5),
            ]),

            // BUILDING (IDS_GROUP_BUILDING): the places building may not stand (HR48, HR94, HR111, HR107) and the towns' caps (HR42, HR119, HR122).
            new("building", "BUILDING",
                Belnozo.Rendering.Icon.Furniture,
                "WHAT MAY BE PLACED ON OWNED LAND, AND HOW MUCH. A LIMIT IS REFUSED WHOLE, NEVER TRIMMED.",
                [
                D(nameof(HomesteadRules.ObstructPad), "KEPT CLEAR OF ROADS", DialUnit.Voxels,
                    "NOTHING MAY BE PLACED WITHIN THIS OF A PUBLIC ROAD, BRIDGE, TUNNEL OR KEEP-OUT LINE.", step: 1),
                D(nameof(HomesteadRules.ObstacleClear), "KEPT CLEAR OF GRAVES", DialUnit.Voxels,
                    "NO BUILDING, WALL OR PROP WITHIN THIS OF A GRAVE OR A PARKED MACHINE.", step: 1),
                D(nameof(HomesteadRules.IsleCeiling), "UNDER A SKY ISLE", DialUnit.Voxels,
                    "A BUILDING'S TOP STAYS THIS FAR BELOW ANY SKY ISLE OVER IT.", step: 1),
                D(nameof(HomesteadRules.SpawnFence), "SPAWN FENCE", DialUnit.Voxels,
                    "WILD CREATURES DO NOT SPAWN ON OWNED LAND OR THIS MUCH BEYOND IT. THEY MAY STILL WALK IN.", step: 1),
                D(nameof(HomesteadRules.MaxSownCrops), "MOST CROPS SOWN", DialUnit.Count,
                    "THE MOST CROPS ONE PLAYER MAY HAVE SOWN.", step: 128),
                D(nameof(HomesteadRules.MaxBuildingsPerSquare), "BUILDINGS A SQUARE", DialUnit.Count,
                    "THE MOST BUILDINGS ONE SQUARE MAY HOLD.", step: 1),
                D(nameof(HomesteadRules.MaxBuildings), "BUILDINGS A HOMESTEAD", DialUnit.Count,
                    "THE MOST BUILDINGS ONE HOMESTEAD MAY HOLD.", step: 16),
                D(nameof(HomesteadRules.MaxPropsPerSquare), "PROPS A SQUARE", DialUnit.Count,
                    "THE MOST PROPS ONE SQUARE MAY HOLD.", step: 25),
                D(nameof(HomesteadRules.MaxProps), "PROPS A HOMESTEAD", DialUnit.Count,
                    "THE MOST PROPS ONE HOMESTEAD MAY HOLD.", step: 250),
                D(nameof(HomesteadRules.MaxWallCells), "WALL CELLS A HOMESTEAD", DialUnit.Count,
                    "THE MOST CELLS OF WALL ONE HOMESTEAD MAY HOLD.", step: 500),
                D(nameof(HomesteadRules.MaxWallGates), "WALL GATES", DialUnit.Count,
                    "THE MOST GATES IN THE WALLS OF ONE HOMESTEAD.", step: 1),
                D(nameof(HomesteadRules.MaxRuns), "RUNS IN A PAINTED LIST", DialUnit.Count,
                    "THE MOST RUNS ONE PAINTED LIST MAY HOLD - ROADS, FARM PLOTS, WALLS OR CLEARED TREES. A RUN IS ONE STRIPE OF "
                    + "PAINT.", step: 256),
            ]),

            // THE BALLOON (IDS_GROUP_BALLOON): where a station may stand (HR113).
            new("balloon", "THE BALLOON",
                Belnozo.Rendering.Icon.Vehicle,
                "WHERE A BALLOONIST'S STATION MAY STAND ON OWNED LAND.",
                [
                D(nameof(HomesteadRules.StationFromDesk), "STATION FROM THE DESK", DialUnit.Voxels,
                    "THE STATION IS PLACED AT LEAST THIS FAR FROM THE PROPERTY DESK.", step: 4),
                D(nameof(HomesteadRules.StationBuildingClear), "STATION FROM BUILDINGS", DialUnit.Voxels,
                    "AND AT LEAST THIS FAR FROM ANY BUILDING.", step: 1),
                D(nameof(HomesteadRules.StationRoadClear), "STATION FROM ROADS", DialUnit.Voxels,
                    "AND AT LEAST THIS FAR FROM ANY ROAD.", step: 1),
            ]),

            // DRAFTED PLANS (IDS_GROUP_PLANS): the drafting table's own limits (HR160). A limit reached is refused, never cut off (HR214).
            new("plans", "DRAFTED PLANS",
                Belnozo.Rendering.Icon.Craft,
                "A PLAYER'S OWN DRAWINGS FROM THE DRAFTING TABLE, AND THE LIMITS A DRAWING IS HELD TO. A DRAWING "
                + "PAST ANY LIMIT IS REFUSED WHOLE.",
                [
                D(nameof(HomesteadRules.MaxDraftedPlans), "PLANS A PLAYER KEEPS", DialUnit.Count,
                    "HOW MANY DRAFTED PLANS ONE PLAYER MAY KEEP.", step: 1),
                D(nameof(HomesteadRules.PlanGridX), "A PLAN'S WIDTH", DialUnit.Count,
                    "THE DRAWING GRID'S WIDTH.", step: 4, unitText: "BLOCKS"),
                D(nameof(HomesteadRules.PlanGridZ), "A PLAN'S DEPTH", DialUnit.Count,
                    "THE DRAWING GRID'S DEPTH.", step: 4, unitText: "BLOCKS"),
                D(nameof(HomesteadRules.PlanGridY), "A PLAN'S HEIGHT", DialUnit.Count,
                    "THE DRAWING GRID'S HEIGHT.", step: 4, unitText: "BLOCKS"),
                D(nameof(HomesteadRules.MaxPlanBlocks), "BLOCKS IN A PLAN", DialUnit.Count,
                    "THE MOST BLOCKS A DRAWING MAY HOLD.", step: 500),
                D(nameof(HomesteadRules.MaxPlanQuarterCells), "QUARTER CELLS IN A PLAN", DialUnit.Count,
                    "THE MOST QUARTER-BLOCK CELLS A DRAWING MAY HOLD.", step: 1000),
                D(nameof(HomesteadRules.MaxPlanDoors), "DOORS IN A PLAN", DialUnit.Count,
                    "THE MOST DOORS A DRAWING MAY HOLD.", step: 1),
                D(nameof(HomesteadRules.MaxPlanBoxes), "BOXES IN A PLAN", DialUnit.Count,
                    "THE MOST BOXES A DRAWING'S BLOCKS MAY MERGE INTO WHEN IT IS SAVED.", step: 500),
            ]),

            // ONLINE LIMITS (IDS_GROUP_ONLINE): a server's own bookkeeping (HR85), the telling (HR218) and the caps (HR112).
            new("online", "ONLINE LIMITS",
                Belnozo.Rendering.Icon.People,
                "ONLINE ONLY: HOW A SERVER TELLS PLAYERS ABOUT LAND, AND THE BIGGEST A SAVED OR SENT RECORD MAY BE.",
                [
                D(nameof(HomesteadRules.ContentTell), "TELL HOMESTEADS WITHIN", DialUnit.Voxels,
                    "A PLAYER IS TOLD WHAT STANDS ON HOMESTEADS WITHIN THIS DISTANCE.", step: 256),
                D(nameof(HomesteadRules.ContentForget), "FORGET THEM PAST", DialUnit.Voxels,
                    "AND TOLD TO FORGET THEM PAST THIS. NEVER LESS THAN THE DISTANCE ABOVE.", step: 256),
                D(nameof(HomesteadRules.TellEvery), "TELL EVERY", DialUnit.Seconds,
                    "SECONDS BETWEEN ONE PLAYER'S TELLINGS.", step: 5),
                D(nameof(HomesteadRules.MaxRecordBytes), "MOST A RECORD HOLDS", DialUnit.Kilobytes,
                    "THE BIGGEST A HOMESTEAD'S SAVED RECORD MAY BE.", step: 16),
                D(nameof(HomesteadRules.MaxPackedBytes), "MOST A PLAN PACKS TO", DialUnit.Kilobytes,
                    "THE BIGGEST A PACKED PLAN, OR A TELLING OF A HOMESTEAD'S CONTENTS, MAY BE.", step: 16),
                D(nameof(HomesteadRules.MaxUnpackedBytes), "MOST A PLAN UNPACKS TO", DialUnit.Kilobytes,
                    "THE BIGGEST A PACKED PLAN MAY GROW TO WHEN IT IS OPENED.", step: 16),
            ]),
        ];

        // Each dial learns the index of the group it sits in, counted from the top of the page.
        // This runs after the whole list is built so the numbers follow the page order; moving a
        // group renumbers every dial under it and below it.
        for (int i = 0; i < built.Count; i++) foreach (HomesteadDial d in built[i].Dials) d.Group = i;
        // Build runs in the initializer of Groups, which is declared before All, so Groups is
        // already set when the static constructor reads it to fill All.
        return built;
    }

    /// <summary>The dial with this field name, or null.</summary>
    public static HomesteadDial? Find(string name)
        => All.FirstOrDefault(d => d.Name == name);

    /// <summary>Every dial of the group back to its settled value, then the rules clamped (HR268).</summary>
    public static HomesteadRules ResetGroup(HomesteadRules rules, DialGroup group)
    {
        // Each dial's default is written over the same rules, one after another; the rules passed
        // in come back changed only for the fields of this group, and every other field keeps its
        // value.
        foreach (HomesteadDial d in group.Dials) rules = d.WithDefault(rules);
        // The clamp runs once, after every default is in, so no check sees a group half reset.
        return rules.Clamped();
    }

    /// <summary>Words put on lines of at most this many letters, for a group's sentence (HR199) - the page does not wrap what it draws, so the text makes its own lines.</summary>
    public static List<string> Wrap(string text, int chars)
    {
        // Splitting drops empty entries, so runs of spaces count as one break and spaces at either
        // end make no empty words.
        List<string> lines = [];
        System.Text.StringBuilder line = new();
        // A width under 8 is raised to 8, so zero or a negative width cannot make the
        // word-splitting loop below cut zero-length pieces and never end.
        chars = Math.Max(8, chars);
        foreach (string word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            string w = word;
            // A word longer than a whole line is cut into line-width pieces: with a width of 8,
            // "UNSTANDABLE" gives "UNSTANDA" on a line of its own, and "BLE" then starts the next
            // line like any short word.
            while (w.Length > chars)
            {
                // Whatever is already on the line goes out first, so a cut piece never joins
                // earlier words and pushes that line past the width.
                if (line.Length > 0) { lines.Add(line.ToString()); line.Clear(); }
                lines.Add(w[..chars]);
                w = w[chars..];
            }
            // The first word on a line goes in with no leading space; a later word goes in only if
            // it still fits with its joining space, so "AB" plus "CDE" needs 2 + 1 + 3 = 6 letters
            // or fewer.
            if (line.Length == 0) line.Append(w);
            else if (line.Length + 1 + w.Length <= chars) line.Append(' ').Append(w);
            else { lines.Add(line.ToString()); line.Clear(); line.Append(w); }
        }
        // The last line is only written out here, after the loop; an empty or all-space text
        // leaves the builder empty and gives an empty list, never a list holding one blank line.
        if (line.Length > 0) lines.Add(line.ToString());
        return lines;
    }

    /// <summary>A field's JSON key: camelCase like every other on-disk file (HR197).</summary>
    public static string KeyOf(string name) => JsonNamingPolicy.CamelCase.ConvertName(name);
}
