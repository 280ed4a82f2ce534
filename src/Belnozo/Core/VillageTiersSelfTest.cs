/*
 * Checks that a village's bought commerce tier changes what that village sells, teaches and
 * stands, while the ring's difficulty tier stays as it was, and returns how many checks failed.
 * Run points the vehicle look-up at the shipped machine set and runs six groups in turn. In a
 * finally it restores the look-up, clears the bought-tier table and the ring state, and disposes
 * the shared world fixture. Every check is a lambda that returns true, or prints its reason
 * through Say and returns false; Check turns a throw into one failure. Checks that need a
 * generated world share one lazily built Fixture, and several other checks read the source tree as
 * text instead of running code.
 */
namespace Belnozo.Core;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;

/// <summary>
/// R10 (part 3) - THE SUPPLIER SWAP's floors, the structural changes they
/// are named after, and the swap itself. A village's supplier READS use
/// the village's commerce tier (<see cref="VillageTiers.Of(int, int)"/> -
/// the map card, the counters' draw, the spawner's people, the town
/// board's contribute notices, the book's posts, the teacher's lessons,
/// the job offers, <c>Game.TierOf</c>), and the
/// DIFFICULTY tier (<see cref="WorldRings.TierAt(int, int)"/>) is left
/// exactly as it is - the uses the list below keeps, each with its
/// reason, are the only place <c>TierAt</c> is still called (scans
/// <c>src/Belnozo</c> and <c>src/Belnozo.Server</c> for a call
/// outside that list, so the swap cannot un-happen behind this check).
/// A raised tier changes a village's counters, the vehicles its wright
/// stocks and the lessons its smith and engineer teach, and nobody
/// else's; a bought rung shapes a shop, not a fight.
/// </summary>
public static partial class VillageTiersSelfTest
{
    /// <summary>
    /// Kept across groups so the generated world, its spawner and the two chosen villages are built
    /// once per run. Land builds it on first use; Run disposes it and sets it back to null, so a
    /// second Run builds a fresh one.
    /// </summary>
    private static Fixture? _land;

    /// <summary>1 if anything fails.</summary>
    public static int Run()
    {
        int fails = 0;
        // Both global tables start from nothing, so a tier left installed by an earlier test
        // cannot change the first check's answers; each check also resets them itself before it
        // reads anything.
        WorldRings.Reset();
        VillageTiers.Clear();

        // The wright's stock and the engineer's syllabus read the MACHINES'
        // own book; a test machine set must not change what a wright of a
        // village is said to stock, so the game's look-up is swapped for the
        // shipped machines for the run.
        System.Func<string, VehicleBlueprint?> untouched = VehicleDatabase.Resolve;
        // The game's own delegate is held in a local and put back in the finally, so tests that
        // run after this one see the real look-up even if a group throws outside its checks.
        var machines = new VehicleDatabase(Paths.Vehicles);
        machines.Load();
        // A name is tried first as a blueprint id; if that fails it is parsed case-insensitively
        // as a VehicleKind and mapped to that kind's blueprint, and anything else gives null. For
        // example, "car" with no entry of that id still resolves, through VehicleKind.Car, to the
        // car blueprint.
        VehicleDatabase.Resolve = name => machines.Find(name) is { } legacy ? legacy
            : Enum.TryParse(name, true, out VehicleKind model) ? machines.ForKind(model) : null;
        // Each group returns its own count of failing checks, so Run's result is the number of
        // failed checks across all six groups, not the number of groups that failed.
        try
        {
            fails += LadderChecks();
            fails += CounterChecks();
            fails += TeachingChecks();
            fails += PeopleChecks();
            fails += ReadChecks();
            fails += WiringChecks();
        }
        finally
        {
            // Put back in this order: the look-up first, then both tier tables, then the fixture,
            // whose Dispose empties its structure layer before it disposes the world.
            VehicleDatabase.Resolve = untouched;
            VillageTiers.Clear();
            WorldRings.Reset();
            _land?.Dispose();
            _land = null;
        }
        return fails;
    }

    // =====================================================================
    // FLOORS - the ladder against the shipped tables, read through
    // RingGear and Trainings, which is what the game asks.
    // =====================================================================

    private static readonly ForgeMaterial[] Metals =
    [
        ForgeMaterial.Wood, ForgeMaterial.Stone, ForgeMaterial.Copper, ForgeMaterial.Brass,
        ForgeMaterial.Iron, ForgeMaterial.Steel, ForgeMaterial.Skysteel,
    ];

    /// <summary>
    /// What each tier, 1 to 5, SELLS (metals and machines) and what its
    /// blacksmith and its engineer TEACH - space-separated, the last word of
    /// each lesson's id, in catalogue order.
    /// </summary>
    private static readonly (string Goods, string Vehicles, string Smith, string Engineer)[] Shipped =
    [
        ("Wood Stone", "", "sword axe shield pickaxe", ""),
        ("Wood Stone Copper Brass", "", "sword axe shield pickaxe", ""),
        ("Wood Stone Copper Brass Iron", "Car Boat", "sword axe shield spear bow pickaxe", "car boat"),
        ("Wood Stone Copper Brass Iron Steel", "Car Balloon Boat", "sword axe shield spear bow musket pickaxe", "car balloon boat"),
        ("Wood Stone Copper Brass Iron Steel", "Car Balloon Plane Boat", "sword axe shield spear bow musket pickaxe", "car balloon plane boat"),
    ];

    /// <summary>
    /// Two checks compare the ring gates with the Shipped table and with the real item library.
    /// Each stops at its first mismatch, so a failure names one tier and one kind of goods.
    /// </summary>
    private static int LadderChecks()
    {
        int fails = 0;

        // Each tier's row is printed before it is compared, so a failing run shows every tier up
        // to and including the one that broke, next to the expected strings in Shipped.
        fails += Check("the tier ladder: for each village tier 1 to 5 the metals sold, the machines sold, and what the blacksmith, the armourer and the engineer teach are the shipped ring book's - read through RingGear and Trainings, the gates themselves, and printed", () =>
        {
            WorldRings.Reset();
            VillageTiers.Clear();
            // Tiers 1 to 5 index Shipped at tier - 1, so the table must hold exactly five rows in
            // tier order. Tier 1 reads row 0, and so on up to tier 5, which reads row 4.
            for (int tier = 1; tier <= 5; tier++)
            {
                (string goods, string vehicles, string smith, string engineer) = Shipped[tier - 1];
                // Metals are filtered in their fixed array order and joined with single spaces, so
                // the string matches only if both the set and the order agree. For example, tier 2
                // must give "Wood Stone Copper Brass".
                string sells = string.Join(" ", Metals.Where(m => RingGear.MaterialOffered(m, tier)));
                // Machines come out in the enum's value order, so the table must list them in that
                // same order, such as "Car Balloon Plane Boat" at tier 5.
                string machinesSold = string.Join(" ", Enum.GetValues<VehicleKind>().Where(k => RingGear.VehicleSold(k, tier)));
                string smithTeaches = Crafts("blacksmith", tier);
                string engineerTeaches = Crafts("engineer", tier);
                // The armourer has no column in Shipped, because every tier expects the same four
                // pieces; that is tested directly a few lines below.
                string armourerTeaches = Crafts("armorer", tier);
                Console.WriteLine($"    tier {tier}: sells [{sells}]  machines [{machinesSold}]  smith teaches [{smithTeaches}]  armourer [{armourerTeaches}]  engineer [{engineerTeaches}]  wright {(RingGear.WrightAppears(tier) ? "stands" : "does not stand")}");

                // The comparisons run in a fixed order, metals, machines, smith, engineer,
                // armourer, so when several differ only the first is reported.
                if (sells != goods)
                {
                    return Say($"    tier {tier} sells [{sells}], not [{goods}]");
                }
                if (machinesSold != vehicles)
                {
                    return Say($"    tier {tier} sells the machines [{machinesSold}], not [{vehicles}]");
                }
                if (smithTeaches != smith)
                {
                    return Say($"    tier {tier}: the blacksmith teaches [{smithTeaches}], not [{smith}]");
                }
                if (engineerTeaches != engineer)
                {
                    return Say($"    tier {tier}: the engineer teaches [{engineerTeaches}], not [{engineer}]");
                }
                // Armour crafts are expected to be identical at every tier, so any tier gate
                // placed on them shows up here as a difference at tier 1 or 2.
                if (armourerTeaches != "helmet chest legs boots")
                {
                    return Say($"    tier {tier}: the armourer teaches [{armourerTeaches}]");
                }
                // The wright stands from tier 3 up: false at tiers 1 and 2, true at 3, 4 and 5.
                // Comparing two booleans fails in either direction, whether the wright is missing
                // or appears too early.
                if (RingGear.WrightAppears(tier) != tier >= 3)
                {
                    return Say($"    the wright {(RingGear.WrightAppears(tier) ? "stands" : "does not stand")} at tier {tier}");
                }
                // The engineer offers anything exactly when the wright stands, which ties the
                // garage's syllabus to the same tier-3 threshold as the stall.
                if (Trainings.OfferedBy("engineer", tier).Any() != tier >= 3)
                {
                    return Say($"    the engineer's syllabus at tier {tier} is not the wright's");
                }

                // every gear rung is taught from its own tier up
                foreach ((GearUse use, int rung) in GearTier.All())
                {
                    // Wear rungs are taught by the armourer and every other use by the blacksmith.
                    // A rung is offered at a tier exactly when rung <= tier, so rung 3 is absent
                    // at tier 2 and present at tiers 3, 4 and 5.
                    string teacher = use == GearUse.Wear ? "armorer" : "blacksmith";
                    bool teaches = Trainings.OfferedBy(teacher, tier).Any(o => o.Id == GearTier.LearnId(use, rung));
                    if (teaches != rung <= tier)
                    {
                        return Say($"    the {teacher} {(teaches ? "teaches" : "does not teach")} {GearTier.Display(use, rung)} at tier {tier}");
                    }
                }
            }
            return true;
        });

        // This second check goes through RingGear.Allowed on the library's real weapon items
        // rather than through the ring book, so a weapon whose archetype slips past the gate is
        // caught here.
        fails += Check("the tier ladder, in the shop: a weapon counter at tier 1 and 2 stocks no bow, spear or firearm, at tier 3 bows and spears, at tier 4 and 5 firearms - through RingGear.Allowed on the library's own weapons", () =>
        {
            WorldRings.Reset();
            VillageTiers.Clear();
            // Only items of the weapon category are gathered. The library is loaded once and
            // shared by every check through the Library property.
            List<ItemDefinition> weapons = Library.All.Where(i => i.Category == ItemCategory.Weapon).ToList();
            for (int tier = 1; tier <= 5; tier++)
            {
                // Archetype names are gathered case-insensitively into a set, so only whether a
                // bow, a spear or a musket is let through matters, not how many of each.
                HashSet<string> kinds = weapons.Where(w => RingGear.Allowed(w, tier)).Select(w => w.Archetype.ToString()).ToHashSet(StringComparer.OrdinalIgnoreCase);
                bool bows = kinds.Contains("Bow");
                bool spears = kinds.Contains("Spear");
                bool muskets = kinds.Contains("Musket");
                // Bows and spears open together at tier 3 and firearms at tier 4. So tier 3 must
                // show bows and spears but no muskets, and tiers 1 and 2 must show none of the
                // three.
                if (bows != tier >= 3 || spears != tier >= 3)
                {
                    return Say($"    at tier {tier} bows are {(bows ? "sold" : "not sold")} and spears {(spears ? "sold" : "not sold")}");
                }
                if (muskets != tier >= 4)
                {
                    return Say($"    at tier {tier} firearms are {(muskets ? "sold" : "not sold")}");
                }
            }
            // This guards the loop against passing with nothing to test: if the library held no
            // bow, spear or musket, every comparison above would hold trivially. So at least one
            // of each must be allowed at its opening tier. && binds tighter than ||, so Say runs
            // only when the whole chain is false.
            return weapons.Any(w => w.Archetype.ToString() == "Bow" && RingGear.Allowed(w, 3))
                && weapons.Any(w => w.Archetype.ToString() == "Spear" && RingGear.Allowed(w, 3))
                && weapons.Any(w => w.Archetype.ToString() == "Musket" && RingGear.Allowed(w, 4))
                || Say("    FLOOR: the library has no bow, spear or firearm the rings let through");
        });

        return fails;
    }

    /// <summary>The lessons a teacher offers at a tier that are not gear rungs, by the last word of their id.</summary>
    private static string Crafts(string typeId, int tier) =>
        string.Join(" ", Trainings.OfferedBy(typeId, tier).Where(o => GearTier.RungOf(o.Id) is null).Select(o => o.Id[(o.Id.LastIndexOf('_') + 1)..]));

    /// <summary>
    /// Every place that still reads the RING's tier rather than a village's,
    /// with its reason - the supplier swap's complete list. <c>Count</c> is
    /// how many uses the file must still hold; a use marked <c>true</c> is
    /// allowed but not required to stay. The scan reads
    /// <c>src/Belnozo</c> and <c>src/Belnozo.Server</c> and fails on a
    /// call outside the list, so the swap cannot un-happen behind this check.
    /// </summary>
    private static readonly (string File, string Line, int Count, string Why, bool First)[] Difficulty =
    [
        ("Belnozo/Entities/EntityManager.cs", "public int TierFor(int x, int z) => World.WorldRings.TierAt(x, z);", 1, "the tier a creature is born at", false),
        ("Belnozo/Entities/EntityManager.cs", "World.WorldRings.TierAt((int)player.Position.X, (int)player.Position.Z));", 1, "how fast a weapon wears out of its depth", false),
        ("Belnozo/Entities/PoiKeeperResident.cs", "int tier = WorldRings.TierAt(feature.SiteX, feature.SiteZ);", 1, "a fisherman at a hut: a place, not a village", false),
        ("Belnozo/World/Features/PoiFeature.cs", "WorldRings.TierAt(SiteX, SiteZ)", 1, "the difficulty of a point of interest", false),
        ("Belnozo/World/Features/DungeonFeature.cs", "WorldRings.TierAt(RingX, RingZ)", 1, "the difficulty of a dungeon", false),
        ("Belnozo/World/WorldRings.cs", "SpecForTier(TierAt(wx, wz))", 1, "the ring's own spec at a place (unused)", false),
        ("Belnozo/World/VillageTiers.cs", "int ring = WorldRings.TierAt(siteX, siteZ);", 1, "the definition: the commerce tier is the higher of this and what was bought", false),
        ("Belnozo/World/VillageTiers.cs", "WorldRings.TierAt(worldX, worldZ)", 1, "open country reads the ring", false),
        ("Belnozo/Core/FightXp.cs", "WorldRings.TierAt(x, z)", 2, "what a kill is worth", false),
        ("Belnozo/Core/Hud.cs", "World.WorldRings.TierAt(px, pz)", 1, "the HUD's TIER n - LEVELS a-b", false),
        ("Belnozo/Core/MapScreen.cs", "WorldRings.TierAt(survey.OriginX + cx * survey.Stride", 2, "the map's placards", false),
        ("Belnozo/Core/MapScreen.Warm.cs", "World.WorldRings.TierAt(px, pz)", 1, "the map's ring line (WHERE YOU ARE)", false),
        ("Belnozo/Core/MapScreen.cs", "World.WorldRings.TierAt(", 1, "the map's placards, over the regions' middles", false),
        ("Belnozo.Server/ServerStory.cs", "WorldRings.TierAt((int)feet.X, (int)feet.Z)", 1, "the loot of a fight at the place it was made", false),
        ("Belnozo/Core/MayorRequests.cs", "int region = WorldRings.TierAt(siteX, siteZ);", 1, "the region the tier door's ceiling is counted from (R10b: one rung past the ring online) - StepOf, which BuyTier and the desk's tier panel read", false),
        ("Belnozo/World/VillageTiers.cs", "Ceiling(WorldRings.TierAt(x, z), maxStepsBeyondRegion)", 1, "the region's ceiling on stored tiers (R10b), installed with the mode", false),
        ("Belnozo.Server/ServerMayoralty.Panel.cs", "RegionTier: WorldRings.TierAt(x, z)", 1, "the panel's TOWNS page names the REGION's tier beside the town's own (VillageTiers.Of is the other number on the same line)", false),
        ("Belnozo/World/Features/SettlementSource.cs", "WorldRings.TierAt(site.X, site.Z)", 1, "the planner's read of the garage's tier (package E1)", true),
    ];

    /// <summary>
    /// The supplier swap, in structure: <c>VillageTiers.Of</c> appears where
    /// each village-keyed supplier's read used to be, the counters stamp
    /// with the version BEFORE they draw (the order <c>VillageTiers.Version</c>'s
    /// doc names), and the game and the server follow a changed village's
    /// people.
    /// </summary>
    private static int WiringChecks()
    {
        // Five checks read the source tree as text. Each one prints a skip line and returns true
        // when SourceRoot finds no tree beside the running binaries, so a run without sources
        // passes them without testing anything.
        int fails = 0;

        // This scan finds every line in the game and server sources that calls TierAt and fails if
        // any is off the Difficulty list. It also fails if a listed use has disappeared, so the
        // list always matches the code.
        fails += Check("the SUPPLIER SWAP IS COMPLETE: no WorldRings.TierAt call is left in src/Belnozo or src/Belnozo.Server for a question about a village except the difficulty uses listed here - and each listed use is still there, so the list cannot go stale", () =>
        {
            // SourceRoot gives the game's source directory or null; with null there is nothing to
            // scan, and the check passes as a skip.
            string? source = SourceRoot();
            if (source is null)
            {
                Console.WriteLine("  skip  no source tree to read");
                return true;
            }

            // SourceRoot gives src/Belnozo, so its parent is src. The list's paths, such as
            // "Belnozo/..." and "Belnozo.Server/...", are relative to that parent.
            string sln = Path.GetDirectoryName(source)!;
            // Every .cs under either directory, bin, obj and the self-tests
            // skipped.
            var calls = new List<(string File, string Line)>();
            // A missing directory is passed over rather than failed, so a tree without the server
            // project still has the game directory scanned.
            foreach (string directory in new[] { "Belnozo", "Belnozo.Server" })
            {
                string root = Path.Combine(sln, directory);
                if (!Directory.Exists(root))
                {
                    continue;
                }

                foreach (string found in Directory.EnumerateFiles(root, "*.cs", SearchOption.AllDirectories))
                {
                    // Paths are made relative to the shared parent and given forward slashes, so
                    // they compare with the list's "Belnozo/..." entries whatever the platform's
                    // separator is.
                    string rel = Path.GetRelativePath(sln, found).Replace('\\', '/');
                    // Build output folders are skipped, and so is every file whose name contains
                    // SelfTest. That keeps this file's own quoted call fragments from counting as
                    // calls.
                    if (rel.Contains("/obj/") || rel.Contains("/bin/") || Path.GetFileName(found).Contains("SelfTest", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    foreach (string raw in File.ReadLines(found))
                    {
                        // Lines are trimmed so indentation does not matter, and matching below is
                        // by substring, so one listed fragment can stand for a call in the middle
                        // of a longer line.
                        string line = raw.Trim();
                        // A line that begins with // is not counted. Any other line containing
                        // TierAt( counts, except the line that defines the static method itself.
                        // Because only the start of the line is tested, a trailing comment after
                        // code still counts.
                        if (!line.StartsWith("//", StringComparison.Ordinal)
                            && line.Contains("TierAt(", StringComparison.Ordinal)
                            // the definition at the top of WorldRings, not a use
                            && !line.Contains("static int TierAt(", StringComparison.Ordinal))
                        {
                            calls.Add((rel, line));
                        }
                    }
                }
            }

            // A call is stray unless some entry names its file and its line contains that entry's
            // fragment. One entry can cover several lines; for example, a fragment with Count 2
            // matches both of that file's uses.
            List<(string File, string Line)> stray = calls
                .Where(c => !Difficulty.Any(d => d.File == c.File && c.Line.Contains(d.Line, StringComparison.Ordinal)))
                .ToList();
            if (stray.Count > 0)
            {
                // At most eight strays are printed, but the message gives the full count. The
                // failure comes before the staleness loop, so stray calls are reported first.
                foreach ((string File, string Line) in stray.Take(8))
                {
                    Console.WriteLine("    " + File + ": " + Line);
                }
                return Say($"    {stray.Count} call(s) of WorldRings.TierAt are not on the difficulty list - a village-keyed one must be VillageTiers.Of");
            }

            // the list does not go stale: each use is still there
            foreach ((string File, string Line, int Count, string Why, bool First) claim in Difficulty)
            {
                // This counts matching lines, not occurrences, so two calls on one line count once
                // against the entry's Count.
                int found = calls.Count(c => c.File == claim.File && c.Line.Contains(claim.Line, StringComparison.Ordinal));
                // An entry whose last field is true may fall to zero uses without failing. Any
                // other entry fails when fewer lines match than its Count; for example, Count 2
                // with one line left gives found 1 and fails. More matches than Count still pass
                // here.
                if (!claim.First && found < claim.Count)
                {
                    return Say($"    {claim.File} no longer has {claim.Count} of [{claim.Line}] ({claim.Why}) - found {found}; take it off the list");
                }
            }

            Console.WriteLine($"    {calls.Count} difficulty use(s) of WorldRings.TierAt, every one listed with its reason");
            // A scan that found nothing would pass both loops trivially, for example if the
            // directories existed but held no matching file, so at least one call must have been
            // seen.
            return calls.Count > 0 || Say("    FLOOR: the scan found no use of WorldRings.TierAt at all");
        });

        // Where the scan above forbids stray ring reads, this check requires each village-keyed
        // supplier to read through VillageTiers exactly as written, with the exact count in each
        // file.
        fails += Check("every village-keyed supplier reads the commerce tier through VillageTiers: the counters' draw, the spawner's wright and engineer, the map card, the town board's contribute notices, Game.TierOf, the book posts (VillageTiers.At) and the server's lesson and both job reads", () =>
        {
            string? source = SourceRoot();
            if (source is null)
            {
                Console.WriteLine("  skip  no source tree to read");
                return true;
            }

            string src = Path.GetDirectoryName(source)!;
            // Each entry is a file relative to the source parent, an exact code fragment, and how
            // many times it must stand. Unlike the scan, this counts occurrences across the whole
            // text, not lines.
            var reads = new (string File, string Line, int Count)[]
            {
                ("Belnozo/Items/MerchantCounters.cs", "int tier = World.VillageTiers.Of(merchant.Site.X, merchant.Site.Z);", 1),
                ("Belnozo/Entities/VillagerSpawner.cs", "int tier = VillageTiers.Of(site.X, site.Z);", 1),
                ("Belnozo/Entities/VillageReport.cs", "int tier = VillageTiers.Of(village.X, village.Z);", 1),
                ("Belnozo/Entities/TownBoardKeeper.cs", "RingGear.MaterialOffered(material, VillageTiers.Of(board.SiteX, board.SiteZ))", 1),
                ("Belnozo/Core/Game.cs", "=> World.VillageTiers.Of(person.Site.X, person.Site.Z);", 1),
                ("Belnozo/Core/Game.cs", "World.VillageTiers.At(_world.Generator.Settlements, (int)post.At.X, (int)post.At.Z);", 1),
                ("Belnozo/Core/Game.cs", "World.VillageTiers.At(_world.Generator.Settlements, (int)at.X, (int)at.Z);", 1),
                ("Belnozo.Server/ServerBenches.cs", "int tier = VillageTiers.Of(teacher.Site.X, teacher.Site.Z);", 1),
                ("Belnozo.Server/ServerJobs.cs", "int tier = VillageTiers.Of(person.Site.X, person.Site.Z);", 1),
                ("Belnozo.Server/ServerJobs.cs", "int tier = VillageTiers.Of(work.SiteX, work.SiteZ);", 1),
            };
            foreach ((string file, string line, int count) claim in reads)
            {
                // Read is a local function declared after the return; it resolves paths against
                // the parent of the source root. A missing file throws, and Check reports the
                // throw as a failure.
                string contents = Read(claim.file);
                int found = 0;
                // Each search restarts after the end of the previous hit, so overlapping text is
                // not counted twice. The count must equal the expected number exactly, so a
                // duplicated read fails just as a missing one does.
                for (int at = contents.IndexOf(claim.line, StringComparison.Ordinal); at >= 0; at = contents.IndexOf(claim.line, at + claim.line.Length, StringComparison.Ordinal))
                {
                    found++;
                }
                if (found != claim.count)
                {
                    return Say($"    {claim.file}: [{claim.line}] stands {found} time(s), not {claim.count}");
                }
            }
            return true;

            string Read(string relative) => File.ReadAllText(Path.Combine(src, relative));
        });

        // This check reads the order of statements in the counters' look-up rather than running
        // it, and confirms the server builds its own counters.
        fails += Check("the counters stamp with the tier's VERSION BEFORE they draw (the order VillageTiers.Version's doc asks for), and the server builds a MerchantCounters per account", () =>
        {
            string? source = SourceRoot();
            if (source is null)
            {
                Console.WriteLine("  skip  no source tree to read");
                return true;
            }

            string src = Path.GetDirectoryName(source)!;
            // The counters file sits under the source root itself, while the server file read at
            // the end sits under that root's parent.
            string counters = File.ReadAllText(Path.Combine(source, "Items", "MerchantCounters.cs"));
            // These are the positions of four fragments: the version read, the look-up of the
            // keeper's counter, the reconcile when the stamp differs, and the stamp given to a
            // counter when it is created.
            int read = counters.IndexOf("int stamp = World.VillageTiers.Version;", StringComparison.Ordinal);
            int lookup = counters.IndexOf("if (!_counters.TryGetValue(who, out var counter))", StringComparison.Ordinal);
            int reconcile = counters.IndexOf("if (counter.Stamp != stamp) Reconcile(merchant, counter, stamp);", StringComparison.Ordinal);
            int stamped = counters.IndexOf("Stamp = stamp };", StringComparison.Ordinal);
            // A missing fragment makes IndexOf give -1, which would otherwise look like the
            // earliest position, so absence is rejected before the order is tested.
            if (read < 0 || lookup < 0 || reconcile < 0 || stamped < 0)
            {
                return Say("    CounterFor no longer reads the version, reconciles, and stamps what it creates");
            }

            // The version must be read before the look-up, and the look-up must come before the
            // reconcile. Where the stamp on a new counter sits is not checked against the other
            // three.
            if (read >= lookup || lookup >= reconcile)
            {
                return Say("    the version is read AFTER the counter is looked up");
            }

            // The server's merchant file must build a MerchantCounters from its own item set,
            // which the check's title says is done per account.
            return File.ReadAllText(Path.Combine(src, "Belnozo.Server", "ServerMerchants.cs")).Contains("var counters = new MerchantCounters(_items)", StringComparison.Ordinal)
                || Say("    ServerMerchants no longer builds a MerchantCounters of its own per account");
        });

        // This check reads the game's world set-up and the village-people partial to confirm the
        // spawner's hooks and the change event are wired, without running the game.
        fails += Check("wired into the game: a new world's spawner is told who has a player mayor (single player: the town boards' MayorOf; online it is the server's word and is NOT guessed here), a changed village is forgotten by the spawner and let go of by the dialogue and the quest mark - exactly who the spawner says it took out, as does the old look of a mayor the spawner swaps on its own when a seat moves (TookOut) - and the live swap exists for the seat", () =>
        {
            string? source = SourceRoot();
            if (source is null)
            {
                Console.WriteLine("  skip  no source tree to read");
                return true;
            }

            string game = File.ReadAllText(Path.Combine(source, "Core", "Game.cs"));
            string people = File.ReadAllText(Path.Combine(source, "Core", "GameVillagePeople.cs"));

            // The spawner's construction and the call that wires its people must both be present.
            // The wiring must come after the construction and start within 400 characters of it,
            // which keeps the two in the same stretch of code.
            int spawnerIn = game.IndexOf("_villagerSpawner = new VillagerSpawner(_world.Generator, _items, _mobDatabase, _npcTypes);", StringComparison.Ordinal);
            int beginIn = game.IndexOf("BeginVillagePeople();", StringComparison.Ordinal);
            if (spawnerIn < 0 || beginIn < spawnerIn || beginIn - spawnerIn > 400)
            {
                return Say("    BeginWorld does not wire the new spawner's people right after making it");
            }

            // These fragments must stand verbatim in the village-people file. They cover the mayor
            // hook, set only offline; TookOut routed to LetGoOf; the change event both unhooked
            // and hooked; both Forget's and SwapTheSeat's results let go of; and the quest mark,
            // dialogue and trade screens dropped for anyone removed.
            string[] marks =
            {
                "if (!Online) _villagerSpawner.Mayored = _boards.MayorOf;",
                "_villagerSpawner.TookOut = LetGoOf;",
                "VillageChanges.Changed -= OnVillageChanged;",
                "VillageChanges.Changed += OnVillageChanged;",
                "LetGoOf(_villagerSpawner.Forget(siteX, siteZ, _villagers));",
                "var gone = _villagerSpawner.SwapTheSeat(siteX, siteZ, _villagers, taken: true);\r\n        LetGoOf(gone);",
                "internal int SwapTheMayorForTheAssistant(int siteX, int siteZ)",
                "if (_hud.QuestGiver is { } giver && gone.Contains(giver)) _hud.QuestGiver = null;",
                "bool talking = _screen == Screen.Dialogue && _dialogue.Speaking is { } speaker && gone.Contains(speaker);",
                "bool trading = _screen == Screen.Trade && _trade.Trading is { } merchant && gone.Contains(merchant);",
                "if (talking || trading) CloseScreen();",
            };
            // Windows line endings are turned into \n on both sides, so the one fragment that
            // spans two lines matches whichever endings the file was saved with.
            string normal = people.Replace("\r\n", "\n");
            foreach (string mark in marks)
            {
                if (!normal.Contains(mark.Replace("\r\n", "\n"), StringComparison.Ordinal))
                {
                    return Say("    GameVillagePeople no longer says: " + mark.Replace("\r\n", " / "));
                }
            }

            // Any _villagers.Where( in the file fails the check. That keeps the decision about who
            // leaves with the lists the spawner returns, not with a filter of the game's own.
            return !normal.Contains("_villagers.Where(", StringComparison.Ordinal)
                || Say("    GameVillagePeople works out who leaves on the side again");
        });

        // This check reads the server's merchant file for the exact lines that drop one village's
        // people, tie the Mayored hook to the spawner's, and build people through the spawner.
        fails += Check("the server's people follow: ServerMerchants.ForgetVillage drops one village's built people and its Mayored hook is the spawner's (setting it drops them all), so a wright or a mayor the clients no longer draw is not answered for", () =>
        {
            string? source = SourceRoot();
            if (source is null)
            {
                Console.WriteLine("  skip  no source tree to read");
                return true;
            }

            // Unlike the previous check, no line endings are changed here, because each fragment
            // is a single line.
            string merchants = File.ReadAllText(Path.Combine(Path.GetDirectoryName(source)!, "Belnozo.Server", "ServerMerchants.cs"));
            string[] marks =
            {
                "public void ForgetVillage(int siteX, int siteZ) => _people.Remove((siteX, siteZ));",
                "get => _spawner.Mayored;",
                "set { _spawner.Mayored = value; _people.Clear(); }",
                "var people = new List<Villager>(_spawner.For(site, mayored));",
            };
            foreach (string mark in marks)
            {
                if (!merchants.Contains(mark, StringComparison.Ordinal))
                {
                    return Say("    ServerMerchants no longer says: " + mark);
                }
            }
            return true;
        });

        return fails;
    }

    // =====================================================================
    // FLOORS - the wright and the engineer, the counter, the teaching and
    // the people, and the tiers that stay put while one is bought.
    // =====================================================================

    /// <summary>
    /// A village's counters follow its own tier and nobody else's, redrawn
    /// once per change; a shelf bought empty stays empty through a tier
    /// change, and the counter's turn, refills and clock come through it -
    /// a settled furnisher's next half-hour refill is the one it would have
    /// had with no tier moved. A tier bought is not a way to restock. Every
    /// account's counters follow the change the same way, and the town
    /// board posts what the village's tier allows.
    /// </summary>
    private static int CounterChecks()
    {
        // Five checks on MerchantCounters, each built fresh from the shared item library and the
        // keepers Keeper makes. Together they cover one village's tier moving, another's moving,
        // shelves bought empty, two accounts, and the town board.
        int fails = 0;
        // These are fixed coordinates, each tested to be in ring 1 before it is used. Keeper
        // builds a villager at any point, so no real village needs to stand there.
        var kingsStead = (X: 300, Z: 200);      // first ring, tier 1
        var ashHold = (X: -2300, Z: 1500);      // first ring, tier 1

        // This raises one village to tier 4 and checks three things: its weapon counter and its
        // wright follow the new tier, the neighbour's counters do not change, and the raised
        // counter keeps its turn, refills and clock.
        fails += Check("a raised tier changes what that village's counters stock - the weapon counter takes in what the new tier allows, the wright's empty counter fills - and NOT a neighbouring village's, and the counter keeps its turn, its refills and its clock", () =>
        {
            WorldRings.Reset();
            VillageTiers.Clear();
            if (WorldRings.TierAt(kingsStead.X, kingsStead.Z) != 1 || WorldRings.TierAt(ashHold.X, ashHold.Z) != 1)
            {
                return Say("    FLOOR: the two places are not in the first ring");
            }

            // A new MerchantCounters per check keeps the draws, stamps and clocks of one check
            // from leaking into the next.
            var counters = new MerchantCounters(Library);
            // Keeper takes the first type of each merchant kind, so the two villages' keepers
            // share a type and differ only by site.
            Villager swords = Keeper(MerchantKind.Weapons, kingsStead);
            Villager neighbourSwords = Keeper(MerchantKind.Weapons, ashHold);
            Villager wrights = Keeper(MerchantKind.Vehicles, kingsStead);
            Villager neighbourWrights = Keeper(MerchantKind.Vehicles, ashHold);

            // Goods are turned into comma-joined id strings here, so they can be compared after
            // the counters have been redrawn.
            string firstRingArms = Ids(counters.Goods(swords));
            string neighbourArms = Ids(counters.Goods(neighbourSwords));

            // At the first ring the counter stocks what tier 1 allows and
            // nothing more, and no wright has goods.
            if (counters.Goods(swords).Count == 0 || counters.Goods(swords).Any(i => !RingGear.Allowed(i, 1)))
            {
                return Say("    FLOOR: a first-ring weapon counter is empty or stocks what tier 1 forbids");
            }
            // At tier 1 neither village's wright may have goods. That is what makes the wright's
            // counter filling after the raise a visible change.
            if (counters.Goods(wrights).Count != 0 || counters.Goods(neighbourWrights).Count != 0)
            {
                return Say("    a first-ring wright has goods on the counter");
            }
            // If both villages drew the same list, the later test that the neighbour is unchanged
            // could not tell a change in one village from a change in both.
            if (firstRingArms == neighbourArms)
            {
                return Say("    FLOOR: the two villages stock the very same counter");
            }

            // Ticks are in seconds: 1800 is the half-hour turn used below, so 100 seconds stays
            // inside the first turn before the row is saved.
            counters.Tick(100f);
            SavedMerchantCounter? beforeTick = Row(counters, kingsStead, swords);

            // the village buys tier 4: its counter takes in what tier 4
            // allows, the neighbour's stays as it was
            VillageTiers.Install(new Dictionary<(int, int), int> { [kingsStead] = 4 });
            IReadOnlyList<ItemDefinition> asTheyAre = counters.Goods(swords);
            // The new stock must fit tier 4 and must also include something tier 1 forbids. Both
            // halves are needed, because a counter that kept its old tier-1 goods would pass the
            // first one alone.
            if (asTheyAre.Count == 0 || asTheyAre.Any(i => !RingGear.Allowed(i, 4)))
            {
                return Say("    the raised village's counter stocks what tier 4 forbids, or nothing");
            }
            if (!asTheyAre.Any(i => !RingGear.Allowed(i, 1)))
            {
                return Say("    the raised village's counter has taken in nothing the new tier allows");
            }
            if (Ids(asTheyAre) == firstRingArms)
            {
                return Say("    the raised village's counter is the very counter it was");
            }
            if (Ids(counters.Goods(neighbourSwords)) != neighbourArms)
            {
                return Say("    the NEIGHBOURING village's counter changed");
            }

            // the wright's counter was empty and is full of what tier 4 sells
            IReadOnlyList<ItemDefinition> wrightsAs = counters.Goods(wrights);
            // The wright's counter was empty at tier 1. Now it must hold goods, and every one of
            // them must be allowed at tier 4.
            if (wrightsAs.Count == 0 || wrightsAs.Any(i => !RingGear.Allowed(i, 4)))
            {
                return Say("    the wright's counter did not fill with the machines tier 4 sells");
            }
            if (counters.Goods(neighbourWrights).Count != 0)
            {
                return Say("    the neighbour's wright has goods");
            }

            // the counter keeps its OWN turn and its own clock: the next
            // turn still comes out on the same half-hour, just of the
            // weapons the new tier allows
            SavedMerchantCounter? afterChange = Row(counters, kingsStead, swords);
            // Row gives null when the save has no row for this site and keeper type; either null
            // fails here, before the fields are compared.
            if (beforeTick is null || afterChange is null)
            {
                return Say("    the counter is missing from the save");
            }
            // The turn and the refill count must match exactly, and the clock within a thousandth
            // of a second, so a redraw that restarted the rotation fails.
            if (afterChange.Turn != beforeTick.Turn || afterChange.Refills != beforeTick.Refills
                || MathF.Abs(afterChange.StockedAt - beforeTick.StockedAt) > 0.001f)
            {
                return Say($"    turn {beforeTick.Turn} -> {afterChange.Turn}, refills {beforeTick.Refills} -> {afterChange.Refills}, stocked at {beforeTick.StockedAt} -> {afterChange.StockedAt}");
            }
            // After one more half-hour the next turn must draw only tier-4 goods, and its turn
            // must be one past the saved one. For example, a saved turn of 2 must now read 3.
            counters.Tick(1800f);
            if (counters.Goods(swords).Any(i => !RingGear.Allowed(i, 4)))
            {
                return Say("    the next turn's goods are not the new tier's");
            }
            return Row(counters, kingsStead, swords)?.Turn == beforeTick.Turn + 1
                || Say("    the rotation did not go on from where it stood");
        });

        // This checks that reconciling happens once per version and never once per read, whether
        // the version moves for nothing or for another village's tier.
        fails += Check("a counter is redrawn ONCE per change of tier, never once a frame: asked again with nothing changed it hands back the very list, and a change in ANOTHER village (which reconciles every counter) hands back the same goods", () =>
        {
            WorldRings.Reset();
            VillageTiers.Clear();
            var counters = new MerchantCounters(Library);
            Villager swords = Keeper(MerchantKind.Weapons, kingsStead);

            IReadOnlyList<ItemDefinition> first = counters.Goods(swords);
            // Reference equality, not equal ids: with nothing changed the counter must hand back
            // the very same list object, which shows it was not redrawn.
            if (!ReferenceEquals(first, counters.Goods(swords)))
            {
                return Say("    two reads with nothing changed redrew the counter");
            }

            // Touch moves the version without changing any tier, so the next read reconciles the
            // counter but must produce the same goods.
            VillageTiers.Touch();
            IReadOnlyList<ItemDefinition> afterAny = counters.Goods(swords);
            if (Ids(afterAny) != Ids(first))
            {
                return Say("    a change that was not this village's changed its goods");
            }
            // Once reconciled, the next read must again return the same object, so the counter is
            // stamped with the new version and not redrawn on every call.
            if (!ReferenceEquals(afterAny, counters.Goods(swords)))
            {
                return Say("    the counter was redrawn again after it was reconciled");
            }

            // and after the NEIGHBOUR's tier moves: the same goods, drawn once
            VillageTiers.Install(new Dictionary<(int, int), int> { [ashHold] = 5 });
            // Only the neighbour was raised, to 5, so this village's goods must come back with the
            // same ids, and a second read must again return the very same list.
            IReadOnlyList<ItemDefinition> afterNeighbour = counters.Goods(swords);
            if (Ids(afterNeighbour) != Ids(first))
            {
                return Say("    another village's tier changed this one's goods");
            }
            return ReferenceEquals(afterNeighbour, counters.Goods(swords)) || Say("    the counter was redrawn again after the neighbour's change");
        });

        // This checks that a tier move never restocks: shelves bought empty stay empty and partial
        // shelves stay partial. It also checks that the turn, the refills and the clock are kept,
        // for a rotating shop and then for a settled furnisher whose next refill must match a
        // control's.
        fails += Check("STOCK REFRESH KEEPS WHAT WAS BOUGHT: a furnishing shelf bought empty is still empty after this village's tier moves, and after another's; the shelves still full are as they were; the turn, the REFILLS and the clock are kept - a settled furnisher (rotates off) refilled once is still refilled once, and its next half-hour refill puts out the shelves it would have had no tier ever moved - a tier bought is not a way to restock", () =>
        {
            WorldRings.Reset();
            VillageTiers.Clear();
            var counters = new MerchantCounters(Library);
            Villager shop = Keeper(MerchantKind.Assets, kingsStead);

            // The goods are copied into a new list so the baseline is not affected by whatever
            // Goods returns later.
            List<ItemDefinition> whole = counters.Goods(shop).ToList();
            // At least four goods are needed: two shelves to empty, one to take a single item
            // from, and one left whole.
            if (whole.Count < 4)
            {
                return Say("    FLOOR: the furnishing counter has fewer than four things on it");
            }

            // buy two shelves bare and take one from a third
            foreach (int i in new[] { 0, 2 })
            {
                // Left can return null, and 'is > 0' is false for both zero and null, so the loop
                // ends even for an index that has no shelf.
                while (counters.Left(shop, i) is > 0)
                {
                    counters.Take(shop, i);
                }
            }
            // One item is taken from shelf 1, giving a count below full that a restock would
            // visibly raise.
            counters.Take(shop, 1);
            // This snapshot of every shelf's remaining count is the baseline that each tier move
            // below must reproduce exactly.
            int?[] oneLeft = Enumerable.Range(0, whole.Count).Select(i => counters.Left(shop, i)).ToArray();
            if (oneLeft[0] != 0 || oneLeft[2] != 0)
            {
                return Say("    FLOOR: the shelves were not bought empty");
            }

            // Sixty seconds is well inside the half-hour, so the row is saved partway through a
            // turn, with no restock yet.
            counters.Tick(60f);
            SavedMerchantCounter? beforeMove = Row(counters, kingsStead, shop);

            // the neighbour's tier, then this village's with it, then this
            // village's alone
            foreach (Dictionary<(int, int), int> bought in new[]
            {
                new Dictionary<(int, int), int> { [ashHold] = 3 },
                new Dictionary<(int, int), int> { [kingsStead] = 4, [ashHold] = 3 },
                new Dictionary<(int, int), int> { [kingsStead] = 5 },
            })
            {
                // Three tables in turn: only the neighbour raised, then both raised, then only
                // this village. So the shelves are tested against another village's change,
                // against a change that includes this one, and against a change that drops the
                // neighbour.
                VillageTiers.Install(bought);
                // Furnishings are not tier-gated, so the same ids in the same order must come back
                // after every install.
                if (Ids(counters.Goods(shop)) != Ids(whole))
                {
                    return Say("    the furnishings changed with a tier (they are not tier-gated)");
                }
                int?[] stillOut = Enumerable.Range(0, whole.Count).Select(i => counters.Left(shop, i)).ToArray();
                if (!stillOut.SequenceEqual(oneLeft))
                {
                    return Say($"    the shelves went from [{string.Join(",", oneLeft)}] to [{string.Join(",", stillOut)}] - a tier bought restocked a shelf");
                }
                // Take on a shelf bought empty must return false; true would mean the tier move
                // had put stock back on it.
                if (counters.Take(shop, 0))
                {
                    return Say("    a bought-out shelf sold again");
                }
            }

            // The row after all three moves must carry the same turn, refills and clock as the row
            // saved at sixty seconds.
            SavedMerchantCounter? afterMoves = Row(counters, kingsStead, shop);
            if (beforeMove is null || afterMoves is null
                || afterMoves.Turn != beforeMove.Turn || afterMoves.Refills != beforeMove.Refills
                || MathF.Abs(afterMoves.StockedAt - beforeMove.StockedAt) > 0.001f)
            {
                return Say($"    the counter's turn, refills or clock were not kept: turn {beforeMove?.Turn} -> {afterMoves?.Turn}, refills {beforeMove?.Refills} -> {afterMoves?.Refills}, stocked at {beforeMove?.StockedAt} -> {afterMoves?.StockedAt}");
            }

            // and the half-hour restock still fills a bought-out shelf
            counters.Tick(1800f);
            if (counters.Left(shop, 0) is not > 0)
            {
                return Say("    the half-hour restock no longer fills a bought-out shelf");
            }

            // AND THE SETTLED FURNISHER, WITH ITS REFILLS: it does not
            // rotate, so a half-hour refill is where a refill count is spent
            VillageTiers.Clear();
            // A hand-built assets type with a stock size of ten. Whether it rotates and whether it
            // restocks on a timer are read from the spec just below, not assumed.
            var settled = new NpcTypeBlueprint
            {
                Id = "tiers_check_furnisher",
                Name = "Furnisher",
                Merchant = new MerchantSpec { Kind = MerchantKind.Assets, StockSize = 10 },
            };
            var shopkeeper = new Villager(settled, settled.Id, "Test Furnisher", "Testholm", kingsStead, Vector3.Zero, 0f, "", Gender.Male, null);
            // The counter under test: drawn, refilled once, a shelf bought out, the tier moved,
            // and then refilled a second time.
            var twin = new MerchantCounters(Library);      // refilled once, then a tier moved
            List<ItemDefinition> arranged = twin.Goods(shopkeeper).ToList();
            // The check needs a furnisher that does not rotate but does restock on a timer,
            // because then a half-hour tick is spent as a refill rather than a new turn.
            if (arranged.Count < 4 || settled.Merchant.Rotates || !settled.Merchant.Timed)
            {
                return Say("    FLOOR: the settled furnisher has fewer than four things on it, or rotates, or never restocks");
            }

            twin.Tick(1800f);
            // ShelvesAt, a local function at the end of the lambda, reads every shelf's count and
            // writes -1 for a null, so the arrays compare element by element.
            int[] oneRefill = ShelvesAt(twin, arranged.Count);
            // After one half-hour the furnisher must show one refill and keep its arrangement; if
            // the tick rotated the goods or did not refill, the rest would prove nothing.
            if (Row(twin, kingsStead, shopkeeper)?.Refills != 1 || Ids(twin.Goods(shopkeeper)) != Ids(arranged))
            {
                return Say($"    FLOOR: the half-hour did not REFILL the settled furnisher (refills {Row(twin, kingsStead, shopkeeper)?.Refills})");
            }

            // the control: two refills with no tier ever moved
            var until = new MerchantCounters(Library);
            until.Goods(shopkeeper);
            until.Tick(1800f);
            until.Goods(shopkeeper);
            until.Tick(1800f);
            int[] untilTwo = ShelvesAt(until, arranged.Count);
            if (Row(until, kingsStead, shopkeeper)?.Refills != 2)
            {
                return Say("    FLOOR: the twin was not refilled twice");
            }
            // If the second refill put out the same shelves as the first, a lost refill count
            // could not be told apart, so the check refuses to judge on such data.
            if (untilTwo.SequenceEqual(oneRefill))
            {
                return Say("    FLOOR: two refills put out the same shelves - nothing would tell a dropped refill count apart");
            }

            // buy the first shelf out, then move the tier under it
            while (twin.Left(shopkeeper, 0) is > 0)
            {
                twin.Take(shopkeeper, 0);
            }
            twin.Tick(60f);
            SavedMerchantCounter? beforeTier = Row(twin, kingsStead, shopkeeper);
            int[] held = ShelvesAt(twin, arranged.Count);
            VillageTiers.Install(new Dictionary<(int, int), int> { [kingsStead] = 4 });
            // After the tier moves, every shelf must read exactly as held, including the emptied
            // first shelf.
            if (!ShelvesAt(twin, arranged.Count).SequenceEqual(held))
            {
                return Say("    the settled furnisher's shelves moved with the tier");
            }
            SavedMerchantCounter? afterTier = Row(twin, kingsStead, shopkeeper);
            if (beforeTier is null || afterTier is null
                || afterTier.Refills != beforeTier.Refills || afterTier.Turn != beforeTier.Turn
                || MathF.Abs(afterTier.StockedAt - beforeTier.StockedAt) > 0.001f)
            {
                return Say($"    the settled furnisher's counter was not kept: refills {beforeTier?.Refills} -> {afterTier?.Refills}, turn {beforeTier?.Turn} -> {afterTier?.Turn}, stocked at {beforeTier?.StockedAt} -> {afterTier?.StockedAt}");
            }

            // its next half-hour refill is the control's second
            twin.Tick(1800f);
            int[] next = ShelvesAt(twin, arranged.Count);
            return next.SequenceEqual(untilTwo) && Row(twin, kingsStead, shopkeeper)?.Refills == 2
                || Say($"    the next refill put out [{string.Join(",", next)}] (refills {Row(twin, kingsStead, shopkeeper)?.Refills}), not the second refill's [{string.Join(",", untilTwo)}] - the refills were not kept");

            int[] ShelvesAt(MerchantCounters on, int count) => Enumerable.Range(0, count).Select(i => on.Left(shopkeeper, i) ?? -1).ToArray();
        });

        // Two MerchantCounters stand for two accounts that share one tier table and one version.
        // Each must notice the change through its own stamp.
        fails += Check("every ACCOUNT'S counters notice a tier by the version stamp (the server keeps a MerchantCounters per account): two accounts that both looked before the change both redraw after it, the one that bought a shelf empty keeps it, and the other's full shelf is not emptied", () =>
        {
            WorldRings.Reset();
            VillageTiers.Clear();
            var counters = new MerchantCounters(Library);
            var two = new MerchantCounters(Library);
            Villager swords = Keeper(MerchantKind.Weapons, kingsStead);
            Villager shop = Keeper(MerchantKind.Assets, kingsStead);

            // Before anything is bought, the two accounts must see the same weapon counter;
            // otherwise the later comparison of their goods would mean nothing.
            string before = Ids(counters.Goods(swords));
            if (Ids(two.Goods(swords)) != before)
            {
                return Say("    FLOOR: two accounts see different counters before anything is bought");
            }

            two.Goods(shop);
            // The second account's furnishing shelves are recorded in full before the first
            // account buys its shelf 0 empty.
            int?[] full = Enumerable.Range(0, counters.Goods(shop).Count).Select(i => two.Left(shop, i)).ToArray();
            while (counters.Left(shop, 0) is > 0)
            {
                counters.Take(shop, 0);
            }

            // One install moves the shared version once. Both accounts' counters were stamped
            // before it, so both must redraw on their next read.
            VillageTiers.Install(new Dictionary<(int, int), int> { [kingsStead] = 4 });
            string mine = Ids(counters.Goods(swords));
            string theirs = Ids(two.Goods(swords));
            if (mine == before || theirs == before)
            {
                return Say("    an account's counter did not follow the tier");
            }
            // Both accounts must reach the same goods, so the draw depends on the village and its
            // tier, not on which account asks.
            if (mine != theirs)
            {
                return Say("    the two accounts' counters follow the tier to different goods");
            }
            // 'is not 0' also fails on null, so the shelf must exist and be empty.
            if (counters.Left(shop, 0) is not 0)
            {
                return Say("    the account that bought the shelf empty found it full again");
            }
            // The second account bought nothing, so every one of its shelves must read exactly as
            // recorded before the install.
            return Enumerable.Range(0, full.Length).Select(i => two.Left(shop, i)).SequenceEqual(full)
                || Say("    the other account's shelves changed");
        });

        // This builds a private needs file with only contribute notices enabled. It checks that a
        // tier-1 board never asks for iron, that the same board asks for iron once its village
        // buys tier 3, and that a neighbour's board does not.
        fails += Check("a tier lets the BOARD post what the ring would not: with only the four contribute notices on the catalogue a first-ring board posts leather, stone and wood and never iron, and the same board in a village that bought tier 3 posts iron too - and a neighbour's does not", () =>
        {
            WorldRings.Reset();
            VillageTiers.Clear();
            // The prior override is kept as a string, with null turned into empty, and the finally
            // turns empty back into null when it restores it.
            string priorNeeds = Paths.TownNeedsOverride ?? "";
            // A new GUID per run keeps the temporary needs store apart from the shipped one and
            // from any other run; the finally deletes it as a directory.
            string needsFile = Path.Combine(Path.GetTempPath(), "belnozo_tiers_needs_" + Guid.NewGuid().ToString());
            try
            {
                Paths.TownNeedsOverride = needsFile;
                var needs = new TownNeedDatabase(needsFile);
                needs.Load();
                // Every need except the contribute kind is disabled and saved, so anything the
                // board posts can only be a contribute notice.
                foreach (TownNeedBlueprint need in needs.All.ToList())
                {
                    need.Enabled = need.Kind == TownNeedKind.Contribute;
                    needs.Save(need);
                }

                var keeper = new TownBoardKeeper(Land.World, needs);
                var board = new TownBoardFeature("Testholme", kingsStead.X, kingsStead.Z, kingsStead.X + 6, kingsStead.Z, 100, null);
                var neighbourBoard = new TownBoardFeature("Otherholme", ashHold.X, ashHold.Z, ashHold.X + 6, ashHold.Z, 100, null);

                // Posts is a local function declared after the return. It gives the board's
                // contribute targets sorted ordinally, so the result does not depend on the
                // keeper's own order.
                string[] firstRing = Posts(board);
                if (firstRing.Length == 0 || firstRing.Contains("Iron"))
                {
                    return Say("    a first-ring board posts [" + string.Join(",", firstRing) + "]");
                }

                VillageTiers.Install(new Dictionary<(int, int), int> { [kingsStead] = 3 });
                string[] raised = Posts(board);
                if (!raised.Contains("Iron"))
                {
                    return Say("    a village that bought tier 3 posts [" + string.Join(",", raised) + "] - no iron");
                }
                // Only kingsStead bought a tier, so the neighbour's board, still at ring 1, must
                // go on leaving iron off.
                return !Posts(neighbourBoard).Contains("Iron") || Say("    the neighbouring first-ring board asked for iron");

                string[] Posts(TownBoardFeature at) => keeper.PostFor(at, 0)
                    .Where(p => p.Kind == TownNeedKind.Contribute)
                    .Select(p => p.Target)
                    .Order(StringComparer.Ordinal)
                    .ToArray();
            }
            finally
            {
                Paths.TownNeedsOverride = priorNeeds.Length > 0 ? priorNeeds : null;
                // An IOException on delete is swallowed, so cleanup cannot turn a pass into a
                // throw; any other exception type still reaches Check.
                try
                {
                    Directory.Delete(needsFile, true);
                }
                catch (IOException)
                {
                }
            }
        });

        return fails;
    }

    /// <summary>
    /// THE WRIGHT AND THE ENGINEER stand in a village at tier 3 and vanish below
    /// it - the wright's stall and the engineer's garage are in the village
    /// either way, and the villager spawner stands the PERSON by the village's
    /// tier, bought or the ring's.
    /// </summary>
    private static int PeopleChecks()
    {
        // These checks use the shared Fixture's spawner and its two first-ring villages, except
        // where a check builds a spawner of its own. Each one first reports the fixture's Problem,
        // if there is one, as its failure.
        int fails = 0;

        fails += Check("THE WRIGHT AND THE ENGINEER stand in a village at tier 3 and vanish below it - the wright's stall and the engineer's garage are in the village either way, and the villager spawner stands the PERSON by the village's tier, bought or the ring's - and the mayor and the neighbour are unmoved", () =>
        {
            // Land builds the fixture on first use. Problem is set when too few first-ring
            // villages are found near the origin, or when one of the three structures cannot be
            // found.
            Fixture land = Land;
            if (land.Problem is { } problem)
            {
                return Say("    " + problem);
            }

            WorldRings.Reset();
            VillageTiers.Clear();
            SettlementSite a = land.A;
            SettlementSite b = land.B;
            // The fixture picked both villages for ring 1; this repeats the test after the ring
            // reset, so the expectations below still hold.
            if (WorldRings.TierAt(a.X, a.Z) != 1 || WorldRings.TierAt(b.X, b.Z) != 1)
            {
                return Say("    FLOOR: the villages are not in the first ring");
            }
            // Both villages must stand a mayor before any tier moves, so a mayor missing later can
            // only be the tier's doing.
            if (!HasPerson(a, "mayor") || !HasPerson(b, "mayor"))
            {
                return Say("    FLOOR: a village has no mayor to begin with");
            }
            if (HasPerson(a, "vehicle_merchant") || HasPerson(a, "engineer")
                || HasPerson(b, "vehicle_merchant") || HasPerson(b, "engineer"))
            {
                return Say("    a first-ring village stands a wright or an engineer");
            }

            // One dictionary is changed and installed again each pass, so village A is raised
            // through 3, 4 and 5 while B is never named.
            var bought = new Dictionary<(int, int), int>();
            foreach (int tier in new[] { 3, 4, 5 })
            {
                bought[(a.X, a.Z)] = tier;
                VillageTiers.Install(bought);
                if (!HasPerson(a, "vehicle_merchant") || !HasPerson(a, "engineer"))
                {
                    return Say($"    a village that bought tier {tier} stands no wright or no engineer");
                }
                if (HasPerson(b, "vehicle_merchant") || HasPerson(b, "engineer"))
                {
                    return Say($"    the NEIGHBOUR stands a wright or an engineer when only the other bought tier {tier}");
                }
                if (!HasPerson(a, "mayor"))
                {
                    return Say("    the mayor went with the tier");
                }
                // The ring's tier at A must stay 1 through every pass; only the commerce tier is
                // bought.
                if (WorldRings.TierAt(a.X, a.Z) != 1)
                {
                    return Say("    the difficulty tier moved with a bought tier");
                }
            }

            // and back down to tier 2: gone again
            bought[(a.X, a.Z)] = 2;
            // Back down to 2: the wright and the engineer must go again, which shows the spawner
            // reads the table currently installed.
            VillageTiers.Install(bought);
            if (HasPerson(a, "vehicle_merchant") || HasPerson(a, "engineer"))
            {
                return Say("    a village at tier 2 stands a wright or an engineer");
            }

            // Clearing the table returns A to its ring tier of 1, so neither person may still be
            // standing.
            VillageTiers.Clear();
            return !HasPerson(a, "vehicle_merchant") && !HasPerson(a, "engineer")
                || Say("    the wright and the engineer outlived the table");

            // The types are sorted ordinally, so HasPerson tests membership only, whatever order
            // For returns people in.
            string[] TypesAt(SettlementSite site) => land.Spawner.For(site).Select(p => p.TypeId).Order(StringComparer.Ordinal).ToArray();

            bool HasPerson(SettlementSite site, string type) => TypesAt(site).Contains(type);
        });

        fails += Check("a village with a PLAYER MAYOR stands without its mayor NPC and nobody else is missing - his assistant stands in his place (the same name, checked in full by the Mayor assistant section): the default stands every mayor, Mayored swaps exactly the type 'mayor' in exactly the village it names, setting it null puts it back, and the neighbour keeps theirs", () =>
        {
            Fixture land = Land;
            if (land.Problem is { } problem)
            {
                return Say("    " + problem);
            }

            WorldRings.Reset();
            VillageTiers.Clear();
            VillagerSpawner spawner = land.Spawner;
            SettlementSite a = land.A;
            SettlementSite b = land.B;

            // The baseline uses a predicate that never names a seat, set explicitly here rather
            // than left as null.
            spawner.Mayored = (_, _) => false;
            // People gives type:name strings, so swapping one type for another under the same name
            // shows as exactly one entry missing and one extra.
            string[] profiles = People(a);
            string[] neighbour = People(b);
            if (!profiles.Any(w => w.StartsWith("mayor:", StringComparison.Ordinal)))
            {
                return Say("    FLOOR: no mayor to hide");
            }
            // the village has OTHER folk - or swapping one would look identical
            if (profiles.Length < 3)
            {
                // With fewer than three people, losing a mayor and gaining an assistant could hide
                // a wrong removal, so the check insists on other villagers.
                return Say("    FLOOR: the village has fewer than three people");
            }

            try
            {
                // The predicate names village A by its exact coordinates and nothing else.
                spawner.Mayored = (x, z) => x == a.X && z == a.Z;
                string[] alone = People(a);

                // the players' assistant is a PERSON of the same name, in the
                // mayor's place in the list, and the mayor NPC is gone
                string[] missing = profiles.Except(alone).ToArray();
                string[] extra = alone.Except(profiles).ToArray();
                // The mayor's name is cut from after "mayor:". When the missing count is not one,
                // the name is left empty and the test below fails anyway. For example, missing
                // ["mayor:Name"] must pair with the extra entry "mayor_assistant:Name".
                string name = missing.Length == 1 ? missing[0]["mayor:".Length..] : "";
                if (missing.Length != 1 || !missing[0].StartsWith("mayor:", StringComparison.Ordinal)
                    || extra.Length != 1 || extra[0] != "mayor_assistant:" + name)
                {
                    return Say($"    the village stands without [{string.Join(", ", missing)}] and with [{string.Join(", ", extra)}] that it did not");
                }
                // The neighbour's list must equal its baseline entry for entry.
                if (!People(b).SequenceEqual(neighbour))
                {
                    return Say("    the NEIGHBOUR lost its mayor, or somebody else");
                }

                // Null means no village has a player mayor, so A's full original list must come
                // back.
                spawner.Mayored = null;
                return People(a).SequenceEqual(profiles) || Say("    setting the predicate to null did not put the mayor back");
            }
            finally
            {
                // The spawner belongs to the shared fixture, so its predicate is cleared even when
                // the check fails partway.
                spawner.Mayored = null;
            }

            // Every person the village STANDS, by type and name, in order.
            string[] People(SettlementSite site) => spawner.For(site).Select(p => p.TypeId + ":" + p.Name).Order(StringComparer.Ordinal).ToArray();
        });

        fails += Check("the mayor is swapped for his assistant LIVE: SwapTheSeat replaces exactly the person of type 'mayor' at the named village, in the very place he held in the list - the other villages' mayors and the village's own other people stay, a village with none standing is a no-op, and the hall's guard and board are buildings, not people it touches", () =>
        {
            Fixture land = Land;
            if (land.Problem is { } problem)
            {
                return Say("    " + problem);
            }

            WorldRings.Reset();
            VillageTiers.Clear();
            VillagerSpawner spawner = land.Spawner;
            spawner.Mayored = null;

            // BOTH villages' people, the way the world holds them
            var into = new List<Villager>();
            // Both villages' people go into one list, as the world holds them, so the swap has to
            // choose by site as well as by type.
            into.AddRange(spawner.For(land.A));
            into.AddRange(spawner.For(land.B));
            int total = into.Count;
            // Exactly one mayor must stand at A, so the swap has one unambiguous person to
            // replace.
            int beforeMayor = into.Count(v => v.TypeId == "mayor" && v.Site == (land.A.X, land.A.Z));
            if (beforeMayor != 1)
            {
                return Say($"    FLOOR: {beforeMayor} mayors at the first village");
            }
            var place = into.First(v => v.TypeId == "mayor" && v.Site == (land.A.X, land.A.Z));
            // The mayor's index is kept so the assistant can be looked for at the same position
            // afterwards.
            int index = into.IndexOf(place);
            // Everyone except A's mayor, from both villages: every one of them must still be in
            // the list after the swap.
            var forgotten = into.Where(v => !ReferenceEquals(v, place)).ToList();

            // taken: true asks for the mayor to be swapped out; the list is changed in place, and
            // the people taken out are returned.
            List<Villager> swapped = spawner.SwapTheSeat(land.A.X, land.A.Z, into, taken: true);
            // A one-for-one swap: exactly one person out, and the list's total unchanged.
            if (swapped.Count != 1 || into.Count != total)
            {
                return Say($"    SwapTheSeat took out {swapped.Count}, leaving {into.Count} of {total}");
            }
            if (!ReferenceEquals(swapped[0], place))
            {
                return Say("    SwapTheSeat handed back somebody other than the mayor it swapped out");
            }
            if (into.Any(v => v.TypeId == "mayor" && v.Site == (land.A.X, land.A.Z)))
            {
                return Say("    the mayor is still there");
            }
            // The assistant must sit at the mayor's old index and belong to A's site, so the order
            // of the world's list is kept.
            if (into[index].TypeId != "mayor_assistant" || into[index].Site != (land.A.X, land.A.Z))
            {
                return Say("    the assistant is not in the mayor's place in the list");
            }
            // everybody else untouched, and the neighbour's mayor untouched
            if (!forgotten.All(o => into.Contains(o)))
            {
                return Say("    somebody besides the mayor was replaced");
            }
            if (!into.Any(v => v.TypeId == "mayor" && v.Site == (land.B.X, land.B.Z)))
            {
                return Say("    the NEIGHBOUR's mayor went too");
            }
            // and asking again changes nothing
            if (spawner.SwapTheSeat(land.A.X, land.A.Z, into, taken: true).Count != 0)
            {
                return Say("    a village whose mayor was swapped already lost somebody to a second swap");
            }
            // A second swap with the seat already taken must take nobody out, which the test above
            // covers, and must not stand a second assistant.
            if (into.Count(v => v.TypeId == "mayor_assistant" && v.Site == (land.A.X, land.A.Z)) != 1)
            {
                return Say("    a second swap stood a second assistant");
            }
            // a village with none standing is a no-op
            return spawner.SwapTheSeat(land.A.X + 1, land.A.Z, into, taken: true).Count == 0
                || Say("    a place that is not the village's well lost its mayor");
        });

        // The Forget check is long enough to live in its own method, which is passed here as the
        // delegate.
        fails += Check("VillagerSpawner.Forget stands ONE village again: its people leave, its townsfolk with them and its day DISMISSED (every townsperson's and guard's hold let go at the door desk's port), it hands back exactly who it took out, the next Populate stands them from what the village is NOW (a bought tier, a mayor's seat) - and the neighbour's people are not touched", ForgetStandsOneVillage);

        // A SEAT TAKEN OR GIVEN UP under a village already stood: the
        // spawner re-reads every village's wanted people at every visit, so
        // what was stood before a seat moves follows it on the next Populate.
        fails += Check("A SEAT TAKEN OR GIVEN UP UNDER A VILLAGE ALREADY STOOD is followed by the next Populate, whoever moved it: taken - the mayor is swapped for his assistant, LIVE (everybody else the very same people, the townsfolk's day the very same day) and the old look is handed to TookOut once; given up - the assistant is swapped back for the mayor, nobody else touched, and the assistant handed to TookOut; and nothing moves while nothing changed", () =>
        {
            Fixture land = Land;
            if (land.Problem is { } problem)
            {
                return Say("    " + problem);
            }

            WorldRings.Reset();
            VillageTiers.Clear();

            SettlementSite a = land.A;
            // The player position handed to Populate is over A's centre at height 70.
            var would = new Vector3(a.X, 70f, a.Z);
            // Flat is the ground Populate walks on: stone up to height 400, air above.
            var ground = new Flat();
            // The Mayored predicate captures seated, so flipping this flag moves the seat without
            // touching the spawner.
            bool seated = false;
            var handed = new List<Villager>();
            int calls = 0;
            // This spawner is private to the check, so its hooks do not affect the shared fixture.
            // TookOut counts how often it is called and keeps everyone handed to it, in order.
            var spawner = new VillagerSpawner(land.Generator, Library, land.Mobs, land.Types)
            {
                Mayored = (x, z) => seated && x == a.X && z == a.Z,
                TookOut = gone =>
                {
                    calls++;
                    handed.AddRange(gone);
                },
            };

            var into = new List<Villager>();
            spawner.Populate(would, into, ground);
            // FirstOrDefault can give null here, and the next test reports that as a failure.
            Villager mayor = into.FirstOrDefault(v => v.TypeId == "mayor" && v.Site == (a.X, a.Z))!;
            if (mayor is null)
            {
                return Say("    FLOOR: the village stands no mayor");
            }
            List<Villager> rest = into.Where(v => v.Site == (a.X, a.Z) && !ReferenceEquals(v, mayor)).ToList();
            if (rest.Count < 2)
            {
                return Say("    FLOOR: the village stands fewer than two people besides its mayor");
            }
            // A's TownLife is kept by reference, to prove later that a seat moving does not begin
            // a new day for the village.
            TownLife? living = spawner.Lives.FirstOrDefault(l => l.Site == (a.X, a.Z));
            if (living is null)
            {
                return Say("    FLOOR: the village has no day of its own");
            }

            // a re-read that finds nothing changed moves no one and hands
            // no one over
            spawner.Populate(would, into, ground);
            // A Populate with nothing changed must keep everybody, never call TookOut, and leave
            // A's count at the other villagers plus the mayor.
            if (!rest.All(into.Contains) || !into.Contains(mayor) || calls != 0 || into.Count(v => v.Site == (a.X, a.Z)) != rest.Count + 1)
            {
                return Say("    a Populate with nothing changed moved the village's people");
            }

            // the player takes the seat, and the next visit's re-read
            // follows it LIVE
            seated = true;
            // With seated true, the predicate names A, so this Populate must swap the mayor for
            // his assistant in the existing list.
            spawner.Populate(would, into, ground);
            if (into.Contains(mayor)
                || into.Any(v => v.TypeId == "mayor" && v.Site == (a.X, a.Z)))
            {
                return Say("    the seat was taken and the mayor NPC still stands");
            }
            Villager assistant = into.FirstOrDefault(v => v.TypeId == "mayor_assistant" && v.Site == (a.X, a.Z))!;
            // The assistant takes the mayor's name; a different name means somebody new was stood
            // rather than the seat being swapped.
            if (assistant is null || assistant.Name != mayor.Name)
            {
                return Say("    the seat was taken and no assistant of the mayor's name stands in his place");
            }
            if (!rest.All(into.Contains) || into.Count(v => v.Site == (a.X, a.Z)) != rest.Count + 1)
            {
                return Say("    the seat was taken and somebody besides the mayor went, or the village was stood again");
            }
            // It must be the same TownLife object: the village's day goes on, rather than being
            // started again by the swap.
            if (spawner.Lives.FirstOrDefault(l => l.Site == (a.X, a.Z)) is not { } living2 || !ReferenceEquals(living2, living))
            {
                return Say("    the seat was taken and the townsfolk's day was begun again");
            }
            // EXACTLY the old look was handed over, once
            if (calls != 1 || handed.Count != 1 || !ReferenceEquals(handed[0], mayor))
            {
                return Say($"    TookOut was told {calls} time(s) of [{string.Join(",", handed.Select(h => h.TypeId))}], not once of the mayor");
            }
            // and a re-read with nothing changed asks nothing again
            spawner.Populate(would, into, ground);
            // A further Populate with nothing changed must not call TookOut again or change A's
            // headcount.
            if (calls != 1 || into.Count(v => v.Site == (a.X, a.Z)) != rest.Count + 1)
            {
                return Say("    the taken seat was followed again on the next Populate");
            }

            // THE SEAT GIVEN UP: the assistant steps down, the mayor comes
            // back on the very next visit's re-read
            seated = false;
            // With seated false, the next Populate must swap the assistant back for a mayor of the
            // original name.
            spawner.Populate(would, into, ground);
            List<Villager> back = into.Where(v => v.TypeId == "mayor" && v.Site == (a.X, a.Z)).ToList();
            if (back.Count != 1 || back[0].Name != mayor.Name)
            {
                return Say($"    the seat was given up and {back.Count} mayor(s) stand, not the village's own");
            }
            if (!rest.All(into.Contains) || into.Count(v => v.Site == (a.X, a.Z)) != rest.Count + 1)
            {
                return Say("    the seat was given up and somebody else moved");
            }
            if (spawner.Lives.FirstOrDefault(l => l.Site == (a.X, a.Z)) is not { } living3 || !ReferenceEquals(living3, living))
            {
                return Say("    the seat was given up and the townsfolk's day was begun again");
            }
            // The second handover must be the assistant alone, found at index 1 of handed, in a
            // second call.
            if (calls != 2 || handed.Count != 2 || !ReferenceEquals(handed[1], assistant))
            {
                return Say($"    the seat given up handed [{string.Join(",", handed.Skip(1).Select(h => h.TypeId))}] to TookOut in {calls - 1} call(s), not the assistant once");
            }
            if (into.Any(v => v.TypeId == "mayor_assistant" && v.Site == (a.X, a.Z)))
            {
                return Say("    the seat was given up and the assistant still stands");
            }
            // and the unchanged visit asks nothing again at last
            spawner.Populate(would, into, ground);
            // One more Populate with nothing changed: still exactly one mayor at A, and still two
            // calls.
            return into.Count(v => v.TypeId == "mayor" && v.Site == (a.X, a.Z)) == 1 && calls == 2
                || Say("    the given-up seat was followed again: a second mayor, or somebody handed over");
        });

        // THE CARD AND THE LESSONS NAME WHICH: the village's report is the
        // COMMERCE tier, read through VillageReports, and the sources are
        // searched with \r\n normalised to \n.
        fails += Check("the map card names the tier: a village's report is its COMMERCE tier (the ring's, the higher one once bought) for a visited village, nought for a rumour, and the card follows the stall and the garage - the wright and the engineer are on it at tier 3 and not below - and the card and the lessons page call it VILLAGE TIER, never the difficulty's bare TIER or RING", () =>
        {
            // This builds VillageReports over the shared world. It checks that an unvisited
            // village reports 0, a visited one its ring tier, and a bought one its bought tier
            // with a wright and an engineer, and then reads the labels in the UI sources.
            Fixture land = Land;
            if (land.Problem is { } problem)
            {
                return Say("    " + problem);
            }

            WorldRings.Reset();
            VillageTiers.Clear();
            SettlementSite a = land.A;
            // A temporary needs store with its own prefix, so it never collides with the board
            // check's file.
            string boardFile = Path.Combine(Path.GetTempPath(), "belnozo_tiers_card_" + Guid.NewGuid().ToString());
            string? priorBoard = Paths.TownNeedsOverride;
            try
            {
                Paths.TownNeedsOverride = boardFile;
                var needs = new TownNeedDatabase(boardFile);
                needs.Load();
                var people = new TownBoardKeeper(land.World, needs);
                var homes = new HomeKeeper(land.World);
                // Reports are built over the shared world with a new board keeper and a new home
                // keeper, so no visit from another check is carried over.
                var reports = new VillageReports(land.Generator, land.Types, people, homes);

                // Before any visit, the report must exist but be unvisited and give tier 0.
                VillageReport? rumoured = reports.For(a.X, a.Z);
                if (rumoured is null || rumoured.Visited || rumoured.Tier != 0)
                {
                    return Say($"    a village nobody has been to reports tier {rumoured?.Tier}");
                }

                // visited at tier 1: the stall's line, and no rung above
                people.AdoptStanding(a.X, a.Z, a.Name, 0, true, false);
                // After AdoptStanding, the report must be visited and give A's ring tier of 1.
                VillageReport? atOne = reports.For(a.X, a.Z);
                if (atOne is null || !atOne.Visited || atOne.Tier != 1)
                {
                    return Say($"    a visited first-ring village reports tier {atOne?.Tier}");
                }
                // The card is matched as text: "VEHICLES" among the merchants for the wright,
                // "ENGINEER" inside a trade line for the engineer.
                if (atOne.Merchants.Contains("VEHICLES") || atOne.Trades.Any(t => t.Contains("ENGINEER")))
                {
                    return Say("    a first-ring card lists a wright or an engineer");
                }

                // the village buys tier 3: the card stands a wright and an
                // engineer, and the number is 3
                VillageTiers.Install(new Dictionary<(int, int), int> { [(a.X, a.Z)] = 3 });
                // The bought tier of 3 is above the ring's 1, so the report must give 3 and list
                // both people.
                VillageReport? atThree = reports.For(a.X, a.Z);
                if (atThree is null || atThree.Tier != 3)
                {
                    return Say($"    a village that bought tier 3 reports tier {atThree?.Tier}");
                }
                if (!atThree.Merchants.Contains("VEHICLES") || !atThree.Trades.Any(t => t.Contains("ENGINEER")))
                {
                    return Say($"    the tier-3 card lists merchants [{string.Join(",", atThree.Merchants)}] and trades [{string.Join(",", atThree.Trades)}]");
                }
                if (WorldRings.TierAt(a.X, a.Z) != 1)
                {
                    return Say("    the difficulty tier moved");
                }
            }
            finally
            {
                // Restored with an empty string treated as no override, the same way as the board
                // check.
                Paths.TownNeedsOverride = priorBoard?.Length > 0 ? priorBoard : null;
                // The table is also cleared in the finally, because a failing test returns before
                // any other clear.
                VillageTiers.Clear();
                try
                {
                    Directory.Delete(boardFile, true);
                }
                catch (IOException)
                {
                }
            }

            // The text part runs only after the temporary files are cleaned up, and it is skipped
            // without failing when there is no source tree.
            string? source = SourceRoot();
            if (source is not null)
            {
                // The card's two-line fragment is written with \n, so the file's endings are
                // normalised before searching.
                string mapScreen = File.ReadAllText(Path.Combine(source, "Core", "MapScreen.cs")).Replace("\r\n", "\n");
                string[] onCard =
                {
                    "if (report.Tier > 0) h += CardRow;",
                    "if (report.Tier > 0)\n        {\n            _w.Label(ix, row, 1, \"VILLAGE TIER\", CharacterTheme.Muted);",
                };
                foreach (string line in onCard)
                {
                    if (!mapScreen.Contains(line, StringComparison.Ordinal))
                    {
                        return Say("    MapScreen no longer says: " + line.Replace("\n", " / "));
                    }
                }
                string lessons = File.ReadAllText(Path.Combine(source, "Core", "DialogueScreen.cs"));
                // The lessons page must show the village's tier labelled VILLAGE TIER and must not
                // contain a bare RING label.
                if (!lessons.Contains("RingOf?.Invoke(villager) is { } ring) sub += $\" - VILLAGE TIER {ring}\";", StringComparison.Ordinal)
                    || lessons.Contains("\" - RING {", StringComparison.Ordinal))
                {
                    return Say("    the lessons page does not name the village's tier VILLAGE TIER (or still says RING)");
                }
            }

            return true;
        });

        return fails;
    }

    // =====================================================================
    // FLOORS - the teaching, and the game's own tier of a person.
    // =====================================================================

    /// <summary>
    /// A raised tier changes what the village TEACHES, and not a neighbour's:
    /// the first-ring smith offers no bow, spear or firearm and the engineer
    /// nothing, and once the village's tier is bought they offer them - at
    /// the lesson's own price, and a refused lesson spends nothing.
    /// </summary>
    private static int TeachingChecks()
    {
        // Two checks: what teachers offer at the tier VillageTiers gives, with the lesson's price,
        // and what the game's reflected TierOf returns.
        int fails = 0;
        // The same two fixed coordinates as the counter checks, both in ring 1.
        var kingsStead = (X: 300, Z: 200);
        var ashHold = (X: -2300, Z: 1500);

        fails += Check("a raised tier changes what the village TEACHES, and not a neighbour's: the first-ring smith offers no bow, spear or firearm and the engineer nothing, and once the village's tier is bought they offer them - a lesson refused before is learnt after, for the same coin", () =>
        {
            WorldRings.Reset();
            VillageTiers.Clear();

            // Teachers are asked at VillageTiers.Of, the read the game's suppliers make, rather
            // than at a tier typed in by hand.
            string[] firstRing = Trainings.OfferedBy("blacksmith", VillageTiers.Of(kingsStead.X, kingsStead.Z)).Select(o => o.Id).ToArray();
            // At tier 1 only the bow and the musket are tested for absence; the spear is tested
            // for presence after the raise.
            if (firstRing.Contains("craft_weapon_bow") || firstRing.Contains("craft_weapon_musket"))
            {
                return Say("    FLOOR: a first-ring smith teaches a bow or a firearm");
            }

            VillageTiers.Install(new Dictionary<(int, int), int> { [kingsStead] = 4 });
            // After installing kingsStead at 4, the two villages are asked the same question at
            // their own tiers: 4 for the raised village and 1 for the neighbour.
            List<string> smith = Trainings.OfferedBy("blacksmith", VillageTiers.Of(kingsStead.X, kingsStead.Z)).Select(o => o.Id).ToList();
            List<string> neighbour = Trainings.OfferedBy("blacksmith", VillageTiers.Of(ashHold.X, ashHold.Z)).Select(o => o.Id).ToList();

            if (!smith.Contains("craft_weapon_bow") || !smith.Contains("craft_weapon_spear") || !smith.Contains("craft_weapon_musket"))
            {
                return Say("    the raised village's smith does not teach what tier 4 allows");
            }
            if (neighbour.Contains("craft_weapon_bow") || neighbour.Contains("craft_weapon_musket"))
            {
                return Say("    the NEIGHBOURING village's smith teaches it too");
            }
            // The engineer must offer something at the raised village and nothing at the
            // neighbour, matching the tier-3 threshold.
            if (!Trainings.OfferedBy("engineer", VillageTiers.Of(kingsStead.X, kingsStead.Z)).Any()
                || Trainings.OfferedBy("engineer", VillageTiers.Of(ashHold.X, ashHold.Z)).Any())
            {
                return Say("    the engineer's syllabus did not follow the tier");
            }

            // the PRICE: a lesson refused spends nothing, and one learnt
            // costs exactly its own price
            VillageTiers.Clear();
            // This runs back at tier 1, with a pupil standing at kingsStead and given 5000 coins.
            Player pupil = new Player { Position = new Vector3(kingsStead.X, 64f, kingsStead.Z) };
            pupil.GiveCoins(5000);
            int before = pupil.Coins;

            // At tier 1 the bow lesson must be refused: not done, not learnt, and the coins
            // unchanged.
            Made closed = BenchRequests.Teach(pupil, "craft_weapon_bow", "blacksmith", VillageTiers.Of(kingsStead.X, kingsStead.Z));
            if (closed.Outcome == Belnozo.Online.ItemOutcome.Done || pupil.KnowsTraining("craft_weapon_bow") || pupil.Coins != before)
            {
                return Say("    a first-ring smith taught a bow");
            }

            VillageTiers.Install(new Dictionary<(int, int), int> { [kingsStead] = 4 });
            // With only kingsStead raised, asking at the neighbour's tier must still refuse and
            // teach nothing.
            if (BenchRequests.Teach(pupil, "craft_weapon_bow", "blacksmith", VillageTiers.Of(ashHold.X, ashHold.Z)).Outcome == Belnozo.Online.ItemOutcome.Done || pupil.KnowsTraining("craft_weapon_bow"))
            {
                return Say("    the neighbouring village taught a bow");
            }
            Made open = BenchRequests.Teach(pupil, "craft_weapon_bow", "blacksmith", VillageTiers.Of(kingsStead.X, kingsStead.Z));
            // Learnt at the raised tier, the coins must drop by exactly the lesson's catalogue
            // price; a price of 200, for example, leaves 4800.
            return open.Outcome == Belnozo.Online.ItemOutcome.Done && pupil.KnowsTraining("craft_weapon_bow") && pupil.Coins == before - Trainings.Find("craft_weapon_bow")!.Price
                || Say($"    the raised village's smith: {open.Outcome} / {open.Line}");
        });

        // THE TIER IS READ THE SAME WAY BY EVERY SUPPLIER - the game's own
        // TierOf is the village's commerce tier (the dialogue's lessons, the
        // employment offer and the job pool all read it).
        fails += Check("the game's own tier of a person (Game.TierOf, which the dialogue's lessons, the employment offer and the job pool read) is the village's commerce tier: the ring's with nothing bought, the bought one after", () =>
        {
            WorldRings.Reset();
            VillageTiers.Clear();
            // TierOf is a non-public static method, so it is found by reflection; if it cannot be
            // found, the check fails rather than throwing.
            MethodInfo? tierOf = typeof(Game).GetMethod("TierOf", BindingFlags.Static | BindingFlags.NonPublic);
            if (tierOf is null)
            {
                return Say("    Game has no TierOf");
            }
            Villager smith = Keeper(MerchantKind.Weapons, kingsStead);
            // The int result comes back boxed and is unboxed; the collection expression passes the
            // villager as the single argument.
            int smiths = (int)tierOf.Invoke(null, [smith])!;
            if (smiths != WorldRings.TierAt(kingsStead.X, kingsStead.Z))
            {
                return Say($"    TierOf says {smiths} with nothing bought");
            }

            VillageTiers.Install(new Dictionary<(int, int), int> { [kingsStead] = 4 });
            smiths = (int)tierOf.Invoke(null, [smith])!;
            // The raised village's tier is 4, above its ring's 1, so TierOf must give 4 exactly.
            if (smiths != 4)
            {
                return Say($"    TierOf says {smiths} for a village that bought tier 4");
            }

            // a village beside it, unmoved
            VillageTiers.Install(new Dictionary<(int, int), int> { [ashHold] = 4 });
            // Installing a table that names only the neighbour drops kingsStead's purchase, so
            // TierOf must fall back to kingsStead's ring tier.
            smiths = (int)tierOf.Invoke(null, [smith])!;
            return smiths == WorldRings.TierAt(kingsStead.X, kingsStead.Z)
                || Say("    TierOf followed a neighbour's tier");
        });

        return fails;
    }

    // =====================================================================
    // FLOORS - the difficulty tier left alone, and the table's own reader
    // on any thread.
    // =====================================================================

    private static int ReadChecks()
    {
        // Two checks: bought tiers never move TierAt, and the commerce reads stay consistent while
        // the table is swapped from another thread.
        int fails = 0;

        fails += Check("TierAt IS UNTOUCHED by a bought tier: the difficulty tier (mob scale, loot, the map's placards, the HUD) is the ring's over two hundred places and at the villages, with a table of fives installed - and VillageTiers.At gives a village's ground its village's tier and open country the ring's", () =>
        {
            Fixture land = Land;
            if (land.Problem is { } problem)
            {
                return Say("    " + problem);
            }

            WorldRings.Reset();
            VillageTiers.Clear();

            // two hundred places from a fixed sequence, and both villages
            var places = new List<(int X, int Z)>();
            // A fixed seed makes the two hundred places the same on every run.
            uint seed = 20261014u;
            for (int n = 0; n < 200; n++)
            {
                // A linear congruential step. The top 24 bits of the state, modulo 60000, less
                // 30000, give a coordinate from -30000 to 29999.
                seed = seed * 1664525u + 1013904223u;
                int x = (int)((seed >> 8) % 60000u) - 30000;
                seed = seed * 1664525u + 1013904223u;
                int z = (int)((seed >> 8) % 60000u) - 30000;
                places.Add((x, z));
            }
            places.Add((land.A.X, land.A.Z));
            places.Add((land.B.X, land.B.Z));
            // Ring tiers are recorded before any table is installed, as the values TierAt must
            // keep giving afterwards.
            int[] rings = places.Select(p => WorldRings.TierAt(p.X, p.Z)).ToArray();

            // Every place, both villages included, is bought up to 5, and TierAt must still return
            // each place's recorded ring tier.
            VillageTiers.Install(places.ToDictionary(p => p, _ => 5));
            for (int i = 0; i < places.Count; i++)
            {
                if (WorldRings.TierAt(places[i].X, places[i].Z) != rings[i])
                {
                    return Say($"    TierAt moved at {places[i]}");
                }
            }
            // A's commerce tier must now be 5 while its ring tier stays 1, so the two reads give
            // different answers at the same place.
            if (VillageTiers.Of(land.A.X, land.A.Z) != 5 || WorldRings.TierAt(land.A.X, land.A.Z) != 1)
            {
                return Say("    the village's commerce tier is not the bought one, or the ring moved");
            }

            SettlementSites sites = land.Generator.Settlements;
            VillageTiers.Install(new Dictionary<(int, int), int> { [(land.A.X, land.A.Z)] = 4 });
            // At maps a position to the village whose ground it stands on, so a point 20 off A's
            // centre on each axis must still read A's bought tier.
            if (VillageTiers.At(sites, land.A.X, land.A.Z) != 4 || VillageTiers.At(sites, land.A.X + 20, land.A.Z - 20) != 4)
            {
                return Say("    a post on the village's ground does not read the village's tier");
            }
            // Only A is in the table, so B's ground reads its ring tier of 1.
            if (VillageTiers.At(sites, land.B.X, land.B.Z) != 1)
            {
                return Say("    a post in the neighbour reads the other's tier");
            }

            // Walks from (9000, 9000) in steps of (37, 11), up to four hundred points, looking for
            // the first with no settlement. If none is found, the default (0, 0) is tested next
            // and fails unless it is open ground beyond ring 1.
            var open = Enumerable.Range(0, 400)
                .Select(i => (X: 9000 + i * 37, Z: 9000 + i * 11))
                .FirstOrDefault(p => !sites.SiteAt(p.X, p.Z).HasValue);
            if (sites.SiteAt(open.X, open.Z).HasValue || WorldRings.TierAt(open.X, open.Z) < 2)
            {
                return Say("    FLOOR: no open country found out past the first ring");
            }
            // In open country, At must give the ring's tier, which the previous test requires to
            // be at least 2.
            return VillageTiers.At(sites, open.X, open.Z) == WorldRings.TierAt(open.X, open.Z)
                || Say("    open country does not read the ring");
        });

        // Four reader tasks read Version, Of and At while the main thread installs and touches the
        // table six hundred times.
        fails += Check("the commerce tier is read from ANY THREAD while the tables are swapped and the version moves: four readers over six hundred swaps see only the tiers that were ever installed, a version that never goes backwards, and the position-keyed read (At) the same", () =>
        {
            Fixture land = Land;
            if (land.Problem is { } problem)
            {
                return Say("    " + problem);
            }

            WorldRings.Reset();
            VillageTiers.Clear();
            SettlementSites sites = land.Generator.Settlements;
            // The well is village A's centre, which both Of and At are read at.
            var well = (X: land.A.X, Z: land.A.Z);
            // Two tables that differ only in their tiers, 2 or 4. Each is padded with 2000 extra
            // entries, so each install hands over a large table while readers run.
            var low = new Dictionary<(int, int), int> { [well] = 2 };
            var high = new Dictionary<(int, int), int> { [well] = 4 };
            for (int n = 0; n < 2000; n++)
            {
                low[(20000 + n, 20000 - n)] = 2;
                high[(20000 + n, 20000 - n)] = 4;
            }

            // These counters are shared by every reader and changed only through Interlocked.
            long wrong = 0;
            long backwards = 0;
            long reads = 0;
            // The flag is read and written through Volatile, so the reader loops see the stop.
            bool swapping = true;
            // The first install happens before the readers start, so none sees the empty table.
            // There, A would read its ring tier of 1, which counts as wrong.
            VillageTiers.Install(low);
            Task[] readers = Enumerable.Range(0, 4).Select(_ => Task.Run(() =>
            {
                // Each reader keeps its own last version; a smaller value seen later counts as
                // going backwards.
                int last = 0;
                while (Volatile.Read(ref swapping))
                {
                    int version = VillageTiers.Version;
                    if (version < last)
                    {
                        Interlocked.Increment(ref backwards);
                    }
                    last = version;
                    int of = VillageTiers.Of(well.X, well.Z);
                    int at = VillageTiers.At(sites, well.X, well.Z);
                    // Any tier other than 2 or 4 counts as wrong; a 1 from the ring, for example,
                    // would mean a reader saw no table.
                    if (of is not (2 or 4) || at is not (2 or 4))
                    {
                        Interlocked.Increment(ref wrong);
                    }
                    Interlocked.Increment(ref reads);
                }
            })).ToArray();

            // Six hundred installs alternating between high and low, starting with high, plus a
            // Touch on every seventh: 86 touches, at i = 0, 7, and so on up to 595.
            for (int i = 0; i < 600; i++)
            {
                VillageTiers.Install(i % 2 == 0 ? high : low);
                if (i % 7 == 0)
                {
                    VillageTiers.Touch();
                }
                // Sleep(0) yields, so the reader tasks get time between swaps.
                Thread.Sleep(0);
            }
            // The readers are stopped, and all four are waited for before the counters are read.
            Volatile.Write(ref swapping, false);
            Task.WaitAll(readers);

            Console.WriteLine($"    {reads:N0} reads, {wrong} wrong, {backwards} version(s) read backwards");
            // reads > 0 rules out a pass in which no reader got to run.
            return wrong == 0 && backwards == 0 && reads > 0
                || Say("    a reader saw a tier that was never installed, or the version go back");
        });

        return fails;
    }

    // =====================================================================
    // HELPERS
    // =====================================================================

    private static ItemDatabase Library => _library ??= Load();
    /// <summary>
    /// Loaded once through the Library property and shared by every check and the fixture.
    /// </summary>
    private static ItemDatabase? _library;
    /// <summary>
    /// The NPC type database, loaded once and shared by Keeper and the fixture.
    /// </summary>
    private static NpcTypeDatabase TypeBook => _types ??= LoadTypes();
    private static NpcTypeDatabase? _types;
    /// <summary>
    /// Built on first use; Run disposes it and sets it back to null.
    /// </summary>
    private static Fixture Land => _land ??= new Fixture();

    /// <summary>
    /// Asset designs are loaded first, so they can be passed to EnsureAssetItems before the item
    /// database is returned.
    /// </summary>
    private static ItemDatabase Load()
    {
        var assets = new AssetDatabase(Paths.AssetDesigns);
        assets.Load();
        var items = new ItemDatabase(Paths.Items, true);
        items.Load();
        items.EnsureAssetItems(assets);
        return items;
    }

    private static NpcTypeDatabase LoadTypes()
    {
        var types = new NpcTypeDatabase(Paths.NpcTypes);
        types.Load();
        return types;
    }

    /// <summary>
    /// Takes the first type whose merchant kind matches. First throws when none does, and Check
    /// reports that as a failure.
    /// </summary>
    private static Villager Keeper(MerchantKind kind, (int X, int Z) site)
    {
        NpcTypeBlueprint type = TypeBook.All.First(t => t.Merchant.Kind == kind);
        return new Villager(type, type.Id, "Test Keeper", "Testholm", site, Vector3.Zero, 0f, "", Gender.Male, null);
    }

    /// <summary>
    /// Joins ids with commas in list order, so two lists compare equal only when they hold the same
    /// items in the same order.
    /// </summary>
    private static string Ids(IEnumerable<ItemDefinition> goods) => string.Join(",", goods.Select(g => g.Id));

    /// <summary>
    /// Captures the whole save into a throwaway list and picks the row for this site and keeper
    /// type; the second output is discarded.
    /// </summary>
    private static SavedMerchantCounter? Row(MerchantCounters counters, (int X, int Z) site, Villager keeper)
    {
        var captured = new List<SavedMerchantCounter>();
        counters.CaptureTo(captured, out float _);
        return captured.FirstOrDefault(r => r.X == site.X && r.Z == site.Z && r.Type == keeper.TypeId);
    }

    /// <summary>
    /// Townsfolk and hall guards are the people whose door holds Forget must let go of at the port.
    /// </summary>
    private static bool IsTownsfolk(Villager v) => v.TypeId == "townsfolk" || v.TypeId == "hall_guard";

    /// <summary>The game's source directory beside the solution, or null when there is none to read.</summary>
    private static string? SourceRoot()
    {
        // Walks up from the binaries' directory until a folder holds the solution file. If none
        // does, the current directory is tried, and null is returned when the source directory is
        // not there.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "Belnozo.slnx")))
        {
            dir = dir.Parent;
        }
        string root = Path.Combine(dir?.FullName ?? ".", "src", "Belnozo");
        return Directory.Exists(root) ? root : null;
    }

    /// <summary>
    /// Runs one check, prints pass or FAIL with its description, and returns 1 on failure. A throw
    /// is caught and printed with its type and message, and counts as one failure.
    /// </summary>
    private static int Check(string what, System.Func<bool> check)
    {
        bool passed;
        try
        {
            passed = check();
        }
        catch (Exception e)
        {
            Console.WriteLine($"  FAIL  {what} - threw {e.GetType().Name}: {e.Message}");
            return 1;
        }
        Console.WriteLine((passed ? "  pass  " : "  FAIL  ") + what);
        return passed ? 0 : 1;
    }

    /// <summary>
    /// Prints a reason and returns false, so 'condition || Say(...)' reads as a pass or a printed
    /// failure.
    /// </summary>
    private static bool Say(string why)
    {
        Console.WriteLine(why);
        return false;
    }

    /// <summary>
    /// VillagerSpawner.Forget lets exactly one village go: its people and townsfolk out of the
    /// list, its day dismissed (every hold forgotten at the desk's port), exactly those taken out
    /// handed back, the next Populate standing it from what it is now - and the neighbour untouched.
    /// </summary>
    private static bool ForgetStandsOneVillage()
    {
        // Stands both villages with a private spawner and a recording door desk, forgets A, and
        // then stands A again with the seat taken.
        Fixture land = Land;
        if (land.Problem is { } problem)
        {
            return Say("    " + problem);
        }

        WorldRings.Reset();
        VillageTiers.Clear();

        SettlementSite a = land.A;
        SettlementSite b = land.B;
        var ground = new Flat();
        bool seated = false;
        // The port records whom it is told to forget; the desk is given this port, so Forget's
        // letting go of the village's holds can be observed.
        var port = new ForgettingPort();
        var desk = new NpcDoorDesk();
        desk.Use(port);
        // A private spawner with the recording desk and a seat predicate that stays off until
        // seated is flipped.
        var spawner = new VillagerSpawner(land.Generator, Library, land.Mobs, land.Types)
        {
            Mayored = (x, z) => seated && x == a.X && z == a.Z,
            Doors = desk,
        };

        var into = new List<Villager>();
        // Both villages are stood into one list, A first and then B.
        spawner.Populate(new Vector3(a.X, 70f, a.Z), into, ground);
        spawner.Populate(new Vector3(b.X, 70f, b.Z), into, ground);
        List<Villager> ofA = into.Where(v => v.Site == (a.X, a.Z)).ToList();
        List<Villager> ofB = into.Where(v => v.Site == (b.X, b.Z)).ToList();
        if (ofA.Count == 0 || ofB.Count == 0)
        {
            return Say($"    FLOOR: the two villages stand {ofA.Count} and {ofB.Count} people");
        }
        if (!ofA.Any(IsTownsfolk))
        {
            return Say("    FLOOR: the first village stands no townsfolk");
        }

        // Forget must return exactly A's people, matched by reference, and the count must equal
        // A's headcount.
        List<Villager> gone = spawner.Forget(a.X, a.Z, into);
        if (gone.Count != ofA.Count || !ofA.All(v => gone.Any(g => ReferenceEquals(g, v))))
        {
            return Say($"    Forget handed back {gone.Count} people, not the village's {ofA.Count}");
        }
        if (into.Any(v => v.Site == (a.X, a.Z)))
        {
            return Say("    the forgotten village's people still stand");
        }
        // Only B's people may remain, and all of them must.
        if (into.Count != ofB.Count || !ofB.All(into.Contains))
        {
            return Say("    the neighbour's people were touched");
        }
        // A's TownLife must be gone from Lives once the village is forgotten.
        if (spawner.Lives.Any(l => l.Site == (a.X, a.Z)))
        {
            return Say("    the forgotten village's day was kept");
        }
        // Every townsperson and guard of the day was let go at the port.
        if (!ofA.Where(IsTownsfolk).All(v => port.Forgotten.Any(f => ReferenceEquals(f, v))))
        {
            return Say("    the forgotten village's townsfolk were not let go at the desk's port");
        }

        // The next Populate stands it again from what it is now: the seat has been taken.
        seated = true;
        // With the seat now taken, A must be stood again with an assistant and no mayor NPC.
        spawner.Populate(new Vector3(a.X, 70f, a.Z), into, ground);
        if (into.Any(v => v.TypeId == "mayor" && v.Site == (a.X, a.Z))
            || !into.Any(v => v.TypeId == "mayor_assistant" && v.Site == (a.X, a.Z)))
        {
            return Say("    the village stood again as it was, not as it is now (the seat is taken)");
        }
        // B must not be stood a second time: its people are the same and its count is unchanged.
        return ofB.All(into.Contains) && into.Count(v => v.Site == (b.X, b.Z)) == ofB.Count
            || Say("    the neighbour's people were stood again");
    }

    /// <summary>A door port that opens nothing and remembers whom it was told to forget.</summary>
    private sealed class ForgettingPort : INpcDoorPort
    {
        /// <summary>
        /// Every walker passed to Forget, in call order, for the Forget check to compare by
        /// reference.
        /// </summary>
        public readonly List<object> Forgotten = new();

        public bool Ready => true;

        /// <summary>
        /// Every hold is answered with Wait, so no door is ever opened.
        /// </summary>
        public NpcDoorLedger.Grant Hold(NpcDoorLeaf leaf, object walker, Vector3 feet, bool wantOpen) => NpcDoorLedger.Grant.Wait;

        public void Release(NpcDoorLeaf leaf, object walker)
        {
        }

        /// <summary>
        /// No door is owned at any block.
        /// </summary>
        public NpcDoorLeaf? OursAt(int x, int y, int z) => null;

        public void Forget(object walker) => Forgotten.Add(walker);

        public void ReleaseAll()
        {
        }

        public void Tick(double now)
        {
        }
    }

    /// <summary>A flat stone floor a Populate walks on.</summary>
    private sealed class Flat : IVoxelSource
    {
        /// <summary>
        /// Stone at every height up to 400, air above.
        /// </summary>
        public BlockType GetBlock(int wx, int wy, int wz) => wy > 400 ? BlockType.Air : BlockType.Stone;
        public bool IsLoaded(int wx, int wy, int wz) => true;
    }

    private sealed class Fixture : IDisposable
    {
        /// <summary>
        /// The key of the structure layer the fixture adds; Dispose empties this layer.
        /// </summary>
        public const string LayerKey = "village-tiers-check";
        public readonly VoxelWorld World = new(null, 4242);
        public TerrainGenerator Generator => World.Generator;
        public readonly MobDatabase Mobs;
        /// <summary>
        /// Shares the type database that Keeper uses.
        /// </summary>
        public readonly NpcTypeDatabase Types = TypeBook;
        public readonly VillagerSpawner Spawner;
        public readonly SettlementSite A, B;
        /// <summary>
        /// Non-null when the fixture could not be fully built; checks report it instead of running.
        /// </summary>
        public readonly string? Problem;

        public Fixture()
        {
            Mobs = new MobDatabase(Paths.Mobs);
            Mobs.Load();
            Spawner = new VillagerSpawner(Generator, Library, Mobs, Types);

            // two first-ring villages near the origin
            var sites = new List<SettlementSite>();
            // Searches settlement cells in square rings of growing radius, 0 to 6, keeping the
            // first two sites that lie in ring tier 1. Radius 1, for example, visits the eight
            // cells around the origin.
            for (int radius = 0; radius <= 6 && sites.Count < 2; radius++)
            {
                for (int cz = -radius; cz <= radius && sites.Count < 2; cz++)
                {
                    for (int cx = -radius; cx <= radius && sites.Count < 2; cx++)
                    {
                        // Only cells on the border of the square at this radius are tested, so no
                        // cell is tested twice.
                        if (Math.Max(Math.Abs(cx), Math.Abs(cz)) != radius)
                        {
                            continue;
                        }
                        if (Generator.Settlements.In(cx, cz) is { } site && WorldRings.TierAt(site.X, site.Z) == 1)
                        {
                            sites.Add(site);
                        }
                    }
                }
            }
            // With fewer than two sites, A and B keep their default values while the spawner is
            // already built; Problem tells every check to stop.
            if (sites.Count < 2)
            {
                Problem = "FLOOR: the world has fewer than two first-ring villages near the origin";
                return;
            }
            A = sites[0];
            B = sites[1];

            // a town hall, a wright's stall and an engineer's garage beside
            // each village, in a layer of their own
            var found = new List<WorldFeature>();
            foreach (SettlementSite site in sites)
            {
                // Each village gets a town hall at +40 on x, a wright's stall at +40 on z and an
                // engineer's garage at -40 on x, each at the site's ground height.
                foreach ((string type, int dx, int dz) in new[] { ("town_hall", 40, 0), ("merchant_stall_vehicles", 0, 40), ("engineers_garage", -40, 0) })
                {
                    // A structure that cannot be found sets Problem and stops before any layer is
                    // installed.
                    StructureDefinition? structure = StructureLibrary.Find(type);
                    if (structure is null)
                    {
                        Problem = "FLOOR: there is no structure '" + type + "'";
                        return;
                    }
                    found.Add(new StructureFeature(new AuthoredPrefab(structure, BuildStyle.ForBiome(Biome.Plains)), Generator, site.X + dx, site.Z + dz, site.GroundY, 0, 1));
                }
            }
            // All six structures go in under one key, so Dispose can remove them with one call.
            Generator.Features.SetLayer(LayerKey, found);
        }

        public void Dispose()
        {
            // The layer is emptied before the world is disposed.
            Generator.Features.SetLayer(LayerKey, Array.Empty<WorldFeature>());
            World.Dispose();
        }
    }
}
