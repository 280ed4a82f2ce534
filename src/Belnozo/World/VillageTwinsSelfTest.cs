using System.Collections.Concurrent;
using System.Text;

using Belnozo.Core;
using Belnozo.Core.Intro;
using Belnozo.World.Features;
using Belnozo.World.Rivers;

namespace Belnozo.World;

/// <summary>
/// A self-test that no two villages joined by a road wear the same layout, that the answer does not
/// depend on how or where the world is asked, and that the ground a village is levelled to follows
/// the layout it wears.
/// </summary>
public static class VillageTwinsSelfTest
{
    /// <summary>The child-process section the digest prints under.</summary>
    public const string ChildSection = "Village twins (child)";

    /// <summary>The half-width, in settlement cells, of the square around the origin the checks ask.</summary>
    private const int Reach = 40;

    /// <summary>The worlds the check walks, and that the memory holds between the calls after the first.</summary>
    public static readonly int[] Seeds = [ 4242, 20260821, 20260904, 31, 77, 123, 555, 9001, 424242, 8675309 ];

    /// <summary>
    /// Realms are cached per seed for the whole run, so every check that names the same seed sees
    /// the same generator and the same already-drawn villages. Checks that need a world asked in a
    /// different order or in isolation build their own TerrainGenerator instead of calling RealmOf.
    /// </summary>
    private static readonly Dictionary<int, Realm> Realms = [];

    private static bool Say(string line)
    {
        Console.WriteLine(line);
        return false;
    }

    private static int Check(string name, Func<bool> test)
    {
        bool passed;
        try { passed = test(); }
        catch (Exception exception)
        {
            Console.WriteLine("    threw " + exception.GetType().Name + ": " + exception.Message);
            passed = false;
        }
        Console.WriteLine("  " + (passed ? "pass" : "FAIL") + "  " + name);
        return passed ? 0 : 1;
    }

    public static int Run()
    {
        int failures = 0;
        failures += Check("NEIGHBOURING VILLAGES ARE UNALIKE: in ten worlds (the shipped library, the Gamemaker's chances) no two villages joined by a road - either of them naming the other among its three nearest - wear the same layout", SeedsUnalike);
        failures += Check("... and the rule has work to do: the seeded draws alone would have left villages alike beside each other, and it moves the villages that would have been twins", RuleHasWork);
        failures += Check("THE ANSWER DOES NOT DEPEND ON WHERE THE WORLD IS ENTERED: a world asked from its far corner inwards, and another asked by eight threads at once with the cells in no order, give every village the layout the same world asked from the origin outwards does", OrderDoesNotMatter);
        failures += Check("THE SAME SEED GIVES THE SAME LAYOUTS IN ANOTHER PROCESS (a game and a server each build their own world from the seed): the digest of every village and its layout, here and in a child process", AnotherProcess);
        failures += Check("THE STORY'S TWO TOWNS KEEP THEIR PINNED LAYOUTS (the small armorer's, the small weaponsmith's) and every village beside them wears something else; no two villages joined by a road are alike", StoryTowns);
        failures += Check("THE GROUND IS LEVELLED AND THE ROADS AIM FOR THE LAYOUT THE VILLAGE IS BUILT FROM, not the one its seed first drew: the rim of every village that was moved is the rim of its final layout", GroundFollowsTheLayout);
        failures += Check("A PIN LAID AFTER THE VILLAGES WERE ASKED (the story's towns are laid once the landing is found) draws the villages beside it again - they keep clear of the pinned layout - and the ground they are levelled to follows the layout they now wear, not the rim remembered for the one they wore", PinLaidLater);
        failures += Check("A FLAT COUNTRY OF TWELVE LAYOUTS: every village is unalike from every village joined to it by road, and a layout saved or removed under the running world is drawn again (the library's version moved)", DenseWorld);
        failures += Check("WITH TOO FEW LAYOUTS FOR THE NEIGHBOURHOOD (two): a village avoids what the villages that outrank it wear, and where they wear both it keeps the layout its own draw gave it - the same on every run", TooFewLayouts);
        failures += Check("ONE LAYOUT IS EVERY VILLAGE'S, NONE IS THE OLD WAY: the rule changes neither (no draw is carried by a village, the layout is the library's lone one or none)", ZeroAndOne);
        failures += Check("EVERYTHING THAT NEEDS A VILLAGE'S LAYOUT ASKS THE ONE ANSWER: the planner, the town board, the balloon and the village search read it from the site the world handed out, and none keeps a neighbour loop of its own", OneAnswer);
        return failures;
    }

    // ---- One realm: a seed's generator, its villages, and the roads that join them ----

    private sealed class Realm(TerrainGenerator generator, List<SettlementSite> sites, HashSet<((int, int) From, (int, int) To)> pairs)
    {
        public TerrainGenerator Generator { get; } = generator;
        public List<SettlementSite> Sites { get; } = sites;
        public HashSet<((int, int) From, (int, int) To)> Pairs { get; } = pairs;
        public Dictionary<(int, int), SettlementSite> ByPlace { get; } = sites.ToDictionary(s => (s.X, s.Z));
    }

    private static Realm RealmOf(int seed)
    {
        if (Realms.TryGetValue(seed, out Realm? realm)) return realm;
        TerrainGenerator generator = new(seed);
        List<SettlementSite> sites = Villages(generator.Settlements);
        // The realm is stored before any caller sees it, so a second RealmOf for the seed returns
        // this instance rather than building and sweeping the world again.
        return Realms[seed] = new Realm(generator, sites, RoadPairs(generator.Settlements, sites));
    }

    /// <summary>Every village in the square around the world's origin, optionally only those inside the world's disc.</summary>
    private static List<SettlementSite> Villages(SettlementSites sites, int reach = Reach, bool inDisc = true)
    {
        List<SettlementSite> found = [];
        for (int z = -reach; z <= reach; z++)
            for (int x = -reach; x <= reach; x++)
                if (sites.In(x, z) is SettlementSite site && !(inDisc && WorldRings.Beyond(site.X, site.Z)))
                    found.Add(site);
        return found;
    }

    /// <summary>
    /// Orders a pair so (a, b) and (b, a) become the same key. A road found from both ends is then
    /// counted once, and a lookup in Pairs works whichever end is named first.
    /// </summary>
    private static ((int, int), (int, int)) Ordered((int, int) a, (int, int) b) => a.CompareTo(b) <= 0 ? (a, b) : (b, a);

    /// <summary>Every pair of villages joined by a road, each pair once: a village naming another among its neighbours, or being proposed to by one.</summary>
    private static HashSet<((int, int) From, (int, int) To)> RoadPairs(SettlementSites sites, List<SettlementSite> within)
    {
        HashSet<(int, int)> here = within.Select(s => (s.X, s.Z)).ToHashSet();
        HashSet<((int, int) From, (int, int) To)> pairs = [];
        List<SettlementSite> near = [];
        foreach (SettlementSite ours in within)
        {
            // A road is counted if this village names the other as a neighbour, or if the other
            // proposes to it. Checking both directions catches roads only one end lists. A pair is
            // kept only if both ends fall inside the swept square, so every pair can be looked up
            // in ByPlace.
            sites.NeighboursOf(ours, near);
            foreach (SettlementSite theirs in near)
                if (here.Contains((theirs.X, theirs.Z)))
                    pairs.Add(Ordered((ours.X, ours.Z), (theirs.X, theirs.Z)));
            sites.ProposersOf(ours, near);
            foreach (SettlementSite theirs in near)
                if (here.Contains((theirs.X, theirs.Z)))
                    pairs.Add(Ordered((ours.X, ours.Z), (theirs.X, theirs.Z)));
        }
        return pairs;
    }

    private static string Wears(SettlementSite site) => SettlementLayouts.LayoutOf(site)?.Id ?? "-";

    /// <summary>What the village would be drawn as from its own siting alone, with no neighbours in mind.</summary>
    private static string Seeded(SettlementSite site) { SettlementSite fresh = site; fresh.Drawn = null; return SettlementLayouts.For(fresh, [])?.Id ?? "-"; }

    // ---- The twins, in ten worlds ----

    private static bool SeedsUnalike()
    {
        long villages = 0, pairs = 0, aliked = 0, moved = 0, switchedOff = 0;
        IReadOnlyList<SettlementLayout> all = SettlementLayouts.All;
        // A layout counts as switched off only when some other layout has a positive chance. If
        // every chance is nought, the set stays empty, so a library made of unweighted layouts is
        // not reported as all switched off.
        HashSet<string> off = all.Any(l => l.Chance > 0) ? all.Where(l => l.Chance <= 0).Select(l => l.Id).ToHashSet() : [];
        foreach (int seed in Seeds)
        {
            Realm realm = RealmOf(seed);
            long alike = 0;
            foreach (((int, int) A, (int, int) B) in realm.Pairs)
                if (Wears(realm.ByPlace[A]) == Wears(realm.ByPlace[B]))
                {
                    alike++;
                    Console.WriteLine($"    seed {seed}: {realm.ByPlace[A].Name} and {realm.ByPlace[B].Name} are both '{Wears(realm.ByPlace[A])}'");
                }
            villages += realm.Sites.Count;
            pairs += realm.Pairs.Count;
            aliked += alike;
            moved += realm.Sites.Count(s => Wears(s) != Seeded(s));
            switchedOff += realm.Sites.Count(s => off.Contains(Wears(s)));
        }
        Console.WriteLine($"    ({villages} villages in ten worlds, {pairs} pairs joined by a road: {aliked} alike; " +
            $"{moved} villages ({moved * 100 / Math.Max(1, villages)}%) wear another layout than their seeded draw)");
        Console.WriteLine($"    ({off.Count} of the library's {all.Count} layouts switched off - no share - and worn by {switchedOff} villages)");
        // The floors come after the summary lines, so the counts are always printed even when a
        // floor fails the check.
        if (SettlementLayouts.All.Count < 2) return Say("    FLOOR: the library has fewer than two layouts, so there is nothing for the rule to do");
        // At least 600 villages and 600 pairs across the ten seeds, so a world that produces
        // almost no villages cannot pass the check by having nothing to compare.
        if (villages < 600 || pairs < 600) return Say($"    FLOOR: ten worlds should hold hundreds of villages and road pairs ({villages} / {pairs})");
        if (switchedOff > 0) return Say($"    {switchedOff} villages are built from a layout whose share is nought ({string.Join(", ", off)})");
        // Say always returns false, so this passes only when no joined pair wears the same layout,
        // and prints the count otherwise.
        return aliked == 0 || Say($"    {aliked} pairs of villages joined by a road wear the same layout");
    }

    /// <summary>The rule has work to do: by the seeded draws alone, some villages joined by a road would have been alike.</summary>
    private static bool RuleHasWork()
    {
        long pairs = 0, seededAlike = 0;
        List<string> totals = [];
        foreach (int seed in Seeds)
        {
            Realm realm = RealmOf(seed);
            pairs += realm.Pairs.Count;
            seededAlike += realm.Pairs.Count(p => Seeded(realm.ByPlace[p.From]) == Seeded(realm.ByPlace[p.To]));
        }
        totals.Add($"{seededAlike} of {pairs} pairs ({seededAlike * 100 / Math.Max(1, pairs)}%) alike by the seeded draws alone");
        Console.WriteLine("    (" + string.Join("; ", totals) + ")");
        // Fails if no joined pair would have been alike from the seeded draws alone. That would
        // mean the rule was never exercised on this library, and the unalike result would prove
        // nothing.
        return seededAlike > 0 || Say("    FLOOR: no pair would have been alike by the seeded draws, so the rule was never needed on this library");
    }

    // ---- The answer does not depend on where the world is entered ----

    private static Dictionary<(int X, int Z), string> Map(IEnumerable<SettlementSite> sites) => sites.ToDictionary(s => (s.X, s.Z), Wears);

    /// <summary>A world's villages wear the same layouts whichever way the world is asked: from the origin outwards, from its far corner inwards, or by eight threads at once in a shuffled order.</summary>
    private static bool OrderDoesNotMatter()
    {
        // One world, asked from its origin outwards.
        Dictionary<(int X, int Z), string> outward = Map(RealmOf(31).Sites);

        // The same world, asked from its far corner: the same entry square, the other way round.
        TerrainGenerator inward = new(31);
        List<SettlementSite> reversed = [];
        for (int z = Reach; z >= -Reach; z--)
            for (int x = Reach; x >= -Reach; x--)
                if (inward.Settlements.In(x, z) is SettlementSite site && !WorldRings.Beyond(site.X, site.Z)) reversed.Add(site);
        Dictionary<(int X, int Z), string> inwardMap = Map(reversed);

        if (outward.Count != inwardMap.Count) return Say($"    {outward.Count} villages one way, {inwardMap.Count} the other");
        foreach (KeyValuePair<(int X, int Z), string> kv in outward)
            if (!inwardMap.TryGetValue(kv.Key, out string? other) || other != kv.Value)
                return Say($"    the village at {kv.Key} wears '{kv.Value}' asked from the origin and '{other}' asked from the far corner");

        // A second world, asked from the origin outwards, and the same world asked by eight threads at once.
        Dictionary<(int X, int Z), string> later = Map(RealmOf(77).Sites);

        TerrainGenerator crowded = new(77);
        List<(int, int)> cells = [];
        for (int z = -Reach; z <= Reach; z++) for (int x = -Reach; x <= Reach; x++) cells.Add((x, z));

        // Deterministic shuffle - the same on every run, a different order from the world's own.
        Random draw = new(20261010);
        // Fisher-Yates shuffle: each position i swaps with a random j in [0, i].
        for (int i = cells.Count - 1; i > 0; i--) { int j = draw.Next(i + 1); (cells[i], cells[j]) = (cells[j], cells[i]); }

        // ConcurrentBag because the eight workers add to it at once.
        ConcurrentBag<SettlementSite> asked = [];
        // Parallel.For runs inside Task.Run so the wait can be bounded. A deadlock among the eight
        // threads then fails after four minutes instead of hanging the test.
        Task finished = Task.Run(() => Parallel.For(0, cells.Count, new ParallelOptions { MaxDegreeOfParallelism = 8 }, i =>
        {
            if (crowded.Settlements.In(cells[i].Item1, cells[i].Item2) is SettlementSite site && !WorldRings.Beyond(site.X, site.Z)) asked.Add(site);
        }));
        if (!finished.Wait(TimeSpan.FromMinutes(4))) return Say("    eight threads asking for the villages of a world at once had not finished in four minutes");
        Dictionary<(int X, int Z), string> concurrentMap = Map(asked);
        if (later.Count != concurrentMap.Count) return Say($"    {later.Count} villages asked from the origin outwards, {concurrentMap.Count} asked by eight threads at once");
        foreach (KeyValuePair<(int X, int Z), string> kv in later)
            if (!concurrentMap.TryGetValue(kv.Key, out string? other) || other != kv.Value)
                return Say($"    the village at {kv.Key} wears '{kv.Value}' asked from the origin and '{other}' asked by eight threads at once");
        return true;
    }

    // ---- Another process: a game and a server each build their own world from the seed ----

    /// <summary>A seed's villages - where, and the layout each wears - as text.</summary>
    internal static string Digest(TerrainGenerator generator)
    {
        StringBuilder text = new();
        foreach (SettlementSite site in Villages(generator.Settlements).OrderBy(s => s.X).ThenBy(s => s.Z))
            text.Append(site.X).Append(',').Append(site.Z).Append(',').Append(Wears(site)).Append('\n');
        // The lines are sorted by X then Z before hashing, so the digest depends only on which
        // villages exist and what they wear, not on the order the world handed them out. Only the
        // first 24 hex characters (96 bits) of the SHA-256 are kept, which is enough to compare
        // two runs and short enough to print.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString()))).Substring(0, 24);
    }

    public static int RunChild(string[] args)
    {
        int seed = int.Parse(args[2]);
        Console.WriteLine("TWINS-BEGIN");
        Console.WriteLine(Digest(new TerrainGenerator(seed)));
        Console.WriteLine("TWINS-END");
        return 0;
    }

    private static string? AskChild(int seed)
    {
        System.Diagnostics.ProcessStartInfo startInfo = new(
            Environment.ProcessPath!, ["--selftest", ChildSection, seed.ToString()])
        { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
        using System.Diagnostics.Process process = System.Diagnostics.Process.Start(startInfo)!;
        string output = process.StandardOutput.ReadToEnd();
        // The output has already been read to its end, so this wait only collects the exit; its
        // result is not checked, and a child that prints nothing is caught by the markers below
        // instead.
        process.WaitForExit(240000);
        int begin = output.IndexOf("TWINS-BEGIN", StringComparison.Ordinal);
        int end = output.IndexOf("TWINS-END", StringComparison.Ordinal);
        // Only the text between the two markers counts, so anything else the child prints before
        // or after (start-up lines, section headers) does not change the digest compared. A
        // missing or out-of-order marker gives null, which never equals a real digest.
        return begin < 0 || end < begin ? null : output[(begin + "TWINS-BEGIN".Length)..end].Trim();
    }

    private static bool AnotherProcess()
    {
        string here = Digest(RealmOf(123).Generator);
        string? child = AskChild(123);
        if (here != child) return Say($"    this process {here}, the child process {child ?? "(nothing)"}");
        return true;
    }

    // ---- The story's towns: pinned to their layouts, kept clear of the twin rule ----

    /// <summary>The story's two towns, laid beside the village nearest the origin, keep their pinned layouts, and no village joined to one by a road wears the same layout as it.</summary>
    private static bool StoryTowns()
    {
        IReadOnlyList<SettlementLayout> layouts = SettlementLayouts.All;
        SettlementLayout? town = StoryTown.StoryLayout(layouts);
        SettlementLayout? smith = StoryTown.SmithLayout(layouts);
        if (town == null || smith == null) return Say("    FLOOR: the library has no layout for the story's towns (an armorer's without a blacksmith, a weaponsmith's)");
        foreach (int seed in new[] { 4242, 77, 9001, 8675309 })
        {
            TerrainGenerator world = new(seed);
            // Pins the story next to the village nearest the origin, searched within 6 cells; the
            // ! assumes each of these four seeds has one there.
            SettlementSite anywhere = world.Settlements.Nearest(0, 0, 6)!.Value;
            SavedStoryTown saved = new() { X = anywhere.X, Z = anywhere.Z, Name = anywhere.Name };
            StoryTown.Lay(world, saved, layouts);
            List<SettlementSite> villages = Villages(world.Settlements);
            Dictionary<(int X, int Z), SettlementSite> byPlace = villages.ToDictionary(s => (s.X, s.Z));
            // The pairs are gathered after the pins are laid, so they reflect the world with the
            // story's towns in it.
            HashSet<((int, int) From, (int, int) To)> pairs = RoadPairs(world.Settlements, villages);
            SettlementSite pinned = byPlace[(saved.X, saved.Z)];
            // StoryTown.Lay fills in SmithX and SmithZ, so the weaponsmith's town can be looked up
            // only after the story has been laid.
            SettlementSite forge = byPlace[(saved.SmithX, saved.SmithZ)];
            if (SettlementLayouts.LayoutOf(pinned)?.Id != town.Id) return Say($"    seed {seed}: the story's town wears '{SettlementLayouts.LayoutOf(pinned)?.Id}', not the armorer's '{town.Id}'");
            if (SettlementLayouts.LayoutOf(forge)?.Id != smith.Id) return Say($"    seed {seed}: the weaponsmith's town wears '{SettlementLayouts.LayoutOf(forge)?.Id}', not '{smith.Id}'");
            foreach (((int, int) A, (int, int) B) in pairs)
            {
                string a = Wears(byPlace[A]), b = Wears(byPlace[B]);
                if (a == b) return Say($"    seed {seed}: {byPlace[A].Name} and {byPlace[B].Name}, joined by a road, are both '{a}'");
            }
        }
        return true;
    }

    // ---- The ground is levelled for the layout the village is built from, not the one its seed first drew ----

    /// <summary>Every moved village's ground reaches the rim of the layout it wears; how many of them have a final rim other than their seeded one is reported.</summary>
    private static bool GroundFollowsTheLayout()
    {
        int moved = 0, leftOnSeeded = 0;
        foreach (int seed in new[] { 4242, 20260821, 123 })
            foreach (SettlementSite site in RealmOf(seed).Sites)
            {
                // Only villages whose final layout differs from their seeded draw are checked. A
                // village that kept its draw has nothing to show either way.
                if (SettlementLayouts.LayoutOf(site) is not { } finalLayout || finalLayout.Id == Seeded(site)) continue;
                SettlementLayout seededLayout = SettlementLayouts.ById(Seeded(site));
                moved++;
                // Pin the two layouts under fixed names so the village can be dressed as each in turn.
                SettlementLayouts.RegisterPinned("twins:rim:final", finalLayout);
                SettlementLayouts.RegisterPinned("twins:rim:seeded", seededLayout);
                float rimFinal = VillageGroundFeature.MaxRim(in site);
                // Clearing Drawn makes MaxRim read the pinned Layout rather than any drawn value
                // the copy still carries.
                SettlementSite fresh = site; fresh.Layout = "twins:rim:final"; fresh.Drawn = null;
                float flattens1 = VillageGroundFeature.MaxRim(in fresh);
                fresh = site; fresh.Layout = "twins:rim:seeded"; fresh.Drawn = null;
                float flattens2 = VillageGroundFeature.MaxRim(in fresh);
                // The village's own ground must reach as far as the rim of its final layout.
                if (MathF.Abs(rimFinal - flattens1) > 1e-3f) return Say($"    seed {seed}: {site.Name}'s ground reaches {rimFinal}, the final layout's rim reaches {flattens1}");
                // Differing rims are only counted here, not failed. A move between two layouts
                // with the same rim cannot show whether the ground follows the final layout.
                if (MathF.Abs(flattens1 - flattens2) > 1e-3f) leftOnSeeded++;
            }
        Console.WriteLine($"    ({moved} moved villages in three worlds; for {leftOnSeeded} of them the rim of the layout they were moved to is not the rim of the layout they were first drawn)");
        if (moved <= 0) return Say("    FLOOR: no village was moved, so the ground had nothing to follow");
        return true;
    }

    /// <summary>A pin laid after the villages had been asked must draw the village beside it again: it keeps clear of the pinned layout, and the ground it is levelled to follows the layout it now wears. The 4242 villages are asked first; in a fresh world of the same seed the village that outranks its neighbour is then pinned to the neighbour's layout.</summary>
    private static bool PinLaidLater()
    {
        Realm realm = RealmOf(4242);
        int tried = 0, moved = 0, leftWorn = 0;
        // Pairs are sorted so the same pairs are tried on every run. At most 10 pairs are tried,
        // and the loop stops after 3 real moves.
        foreach (((int X, int Z) A, (int X, int Z) B) in realm.Pairs.OrderBy(p => p.From).ThenBy(p => p.To))
        {
            if (tried >= 10) break;
            if (moved >= 3) break;
            // The village that outranks the other is the one pinned; the other follows.
            (SettlementSite outranking, SettlementSite follower) = SettlementLayouts.Outranks(realm.ByPlace[A], realm.ByPlace[B]) ? (realm.ByPlace[A], realm.ByPlace[B]) : (realm.ByPlace[B], realm.ByPlace[A]);
            tried++;
            // Each pair gets a fresh world of the same seed, so the follower is first asked before
            // any pin exists and the pin is laid late.
            TerrainGenerator world = new(4242);
            SettlementSite before = world.Settlements.Handed(follower);
            SettlementLayout? layout = SettlementLayouts.LayoutOf(before);
            if (layout is null) continue;
            float rimFirst = VillageGroundFeature.MaxRim(in before);
            string pin = $"twins:pin:{tried}";
            SettlementLayouts.RegisterPinned(pin, layout);
            // The outranking village is pinned to exactly the layout its follower wears, forcing
            // the follower to clash unless it is drawn again.
            world.Settlements.PinLayout(outranking.X, outranking.Z, 1, pin);
            SettlementSite after = world.Settlements.Handed(follower);
            if (SettlementLayouts.LayoutOf(world.Settlements.Handed(outranking))?.Id != layout.Id)
                return Say($"    the village laid as '{layout.Id}' wears '{SettlementLayouts.LayoutOf(world.Settlements.Handed(outranking))?.Id}'");
            if (SettlementLayouts.LayoutOf(after) is not { } movedTo || movedTo.Id == layout.Id)
            {
                // It stayed on the layout it wore.
                leftWorn++;
                continue;
            }
            // The village moved onto another layout: its ground must reach the rim of the layout it now wears.
            SettlementLayouts.RegisterPinned("twins:pin:rim", movedTo);
            SettlementSite fresh = after; fresh.Layout = "twins:pin:rim"; fresh.Drawn = null;
            float rimSecond = VillageGroundFeature.MaxRim(in fresh);
            float flattenedTo = VillageGroundFeature.MaxRim(in after);
            // A move onto a layout with the same rim as before cannot show whether the ground was
            // redrawn, so it is neither counted nor checked.
            if (MathF.Abs(rimSecond - rimFirst) <= 1e-3f) continue;
            moved++;
            if (MathF.Abs(flattenedTo - rimSecond) > 1e-3f)
                return Say($"    {follower.Name}: the pinned town beside it moved it from '{layout.Id}' to '{movedTo.Id}', whose rim reaches {rimSecond}; its ground is levelled for {flattenedTo} (the rim of '{layout.Id}' was {rimFirst})");
        }
        Console.WriteLine($"    ({tried} villages tried: {moved} moved by a pin laid later onto a layout with another rim, {leftWorn} stayed as they were)");
        if (moved <= 0) return Say("    FLOOR: no village beside a late pin was moved onto a layout with a different rim");
        return true;
    }

    // ---- A dense country: many villages, and the twins are still never drawn ----

    /// <summary>Runs with a library built for the check alone - its own folder, nothing of the game's bundled library - and puts the shipped library back before returning.</summary>
    private static T WithLibrary<T>(IEnumerable<(string Id, int Chance)> layouts, Func<Action<IEnumerable<(string, int)>>, T> body)
    {
        // A GUID folder under temp keeps concurrent or leftover runs from sharing a library.
        string dir = Path.Combine(Path.GetTempPath(), "belnozo_selftest_twins_" + Guid.NewGuid());
        Directory.CreateDirectory(dir);
        // The previous override is remembered and put back in finally, along with a reset and the
        // folder's deletion, so later checks and the game see the shipped library even if the body
        // throws.
        string? previous = Paths.SettlementsOverride;
        try
        {
            Paths.SettlementsOverride = dir;
            void Save(IEnumerable<(string Id, int Chance)> set)
            {
                // Saving clears the folder first, so a layout left out of the set is really
                // removed, not just left on disk.
                foreach (string path in Directory.GetFiles(dir)) File.Delete(path);
                SettlementLayoutDatabase database = new(dir); database.Load();
                foreach ((string id, int chance) in set) database.Save(new SettlementLayout { Id = id, Name = id, Chance = chance });
                // The reset makes the next lookup reload from the folder; the version check in
                // DenseWorld relies on that reload moving SettlementLayouts.Version.
                SettlementLayouts.Reset();
            }
            Save(layouts);
            return body(Save);
        }
        finally
        {
            Paths.SettlementsOverride = previous;
            SettlementLayouts.Reset();
            Directory.Delete(dir, true);
        }
    }

    private static IEnumerable<(string, int)> Library(int count, int chance = 20)
        => Enumerable.Range(0, count).Select(i => ($"twins-{i:00}", chance));

    /// <summary>On flat ground with twelve layouts no two villages joined by a road are alike - and a library changed under the world redraws them, because its version moved.</summary>
    private static bool DenseWorld() => WithLibrary(Library(12), save => DenseWorld(save));

    private static bool DenseWorld(Action<IEnumerable<(string Id, int Chance)>> save)
    {
        // Flat terrain at height 120 with no rivers, so villages are sited everywhere and the
        // neighbourhood stays dense.
        SettlementSites sites = new(7, new Flat());
        List<SettlementSite> villages = Villages(sites, 24, inDisc: false);
        HashSet<((int, int), (int, int))> pairs = RoadPairs(sites, villages);
        Dictionary<(int X, int Z), SettlementSite> byPlace = villages.ToDictionary(s => (s.X, s.Z));
        if (villages.Count < 60 || pairs.Count < 60) return Say($"    FLOOR: a flat country should be full of villages ({villages.Count} villages, {pairs.Count} pairs)");
        foreach (((int, int) A, (int, int) B) in pairs)
            if (Wears(byPlace[A]) == Wears(byPlace[B])) return Say($"    {byPlace[A].Name} and {byPlace[B].Name}, joined by a road, are both '{Wears(byPlace[A])}' with twelve layouts to choose from");

        // Saving a library edits its folder and reloads it - the running world notices, because its version moves.
        int version = SettlementLayouts.Version;
        Dictionary<(int, int), string> before = Map(villages);
        // Drops twins-00 to twins-02 and adds three new layouts, so both removal and addition are
        // exercised. For example, twelve layouts become nine kept plus three new.
        save(Library(12).Skip(3).Concat([("twins-new-a", 20), ("twins-new-b", 20), ("twins-new-c", 20)]));
        if (SettlementLayouts.Version == version) return Say("    the library's version did not move when the library was saved");

        // Asking again sees no village drawn under the library as it was: a neighbour that held a removed layout only as its drawn
        // value must not hold it any longer - else its twin would be compared against a layout it no longer wears.
        HashSet<string> removed = ["twins-00", "twins-01", "twins-02"];
        List<SettlementSite> near = [];
        foreach (SettlementSite site in villages.Take(30))
        {
            sites.NeighboursOf(site, near);
            // A neighbour handed back after the save must not still carry a removed layout as its
            // Drawn value, or the next comparison would be against a layout nobody wears.
            if (near.FirstOrDefault(n => n.Drawn is string held && removed.Contains(held)) is SettlementSite neighbour && neighbour.Drawn is string kept)
                return Say($"    a neighbour of {site.Name} ({neighbour.Name}) came back drawn under the library as it was, built from '{kept}', which has been removed");
        }

        List<SettlementSite> redrawn = Villages(sites, 24, inDisc: false);
        // Village positions must not depend on the library; only the layouts they wear may change.
        // The lists are compared in order because Villages sweeps the same square in the same
        // order.
        if (redrawn.Count != villages.Count || redrawn.Zip(villages).Any(p => p.First.X != p.Second.X || p.First.Z != p.Second.Z)) return Say("    the villages moved when the library changed");
        Dictionary<(int, int), string> after = Map(redrawn);
        // The villages' layouts before the save must have included a removed one, or the redraw
        // would have nothing to show.
        if (!before.Values.Any(removed.Contains)) return Say("    FLOOR: nobody wore the layouts that were removed, so the library change had nothing to redraw");
        if (after.Values.Any(removed.Contains)) return Say("    a layout that was removed from the library is still being worn");
        if (!after.Values.Any(v => v.StartsWith("twins-new", StringComparison.Ordinal))) return Say("    a layout that was saved is worn by nobody");
        if (!before.Any(p => after[p.Key] != p.Value)) return Say("    nothing was drawn again");
        // And with the saved library the twins are still kept apart.
        Dictionary<(int X, int Z), SettlementSite> byPlaceAfter = redrawn.ToDictionary(s => (s.X, s.Z));
        foreach (((int, int) A, (int, int) B) in pairs)
            if (Wears(byPlaceAfter[A]) == Wears(byPlaceAfter[B])) return Say($"    after the change {byPlaceAfter[A].Name} and {byPlaceAfter[B].Name} are both '{Wears(byPlaceAfter[A])}'");
        return true;
    }

    // ---- Two layouts: a village avoids what the villages that outrank it wear ----

    private sealed class Flat : ITerrainSampler
    {
        /// <summary>
        /// Sea level 92 sits below the constant height 120, so no cell is under water.
        /// </summary>
        public int SeaLevel => 92;
        public bool IsRiver(int wx, int wz) => false;
        public Biome NaturalBiome(int wx, int wz) => Biome.Plains;
        public int NaturalHeight(int wx, int wz) => 120;
    }

    private static bool TooFewLayouts()
        => WithLibrary(Library(2, 50), save =>
        {
            SettlementSites sites = new(7, new Flat());
            List<SettlementSite> villages = Villages(sites, 24, inDisc: false);
            int bothAround = 0, avoiding = 0;
            foreach (SettlementSite site in villages)
            {
                // What the neighbours that outrank this village are built from, by the order the world itself sees.
                HashSet<string> beside = [];
                List<SettlementSite> near = [], near2 = [];
                sites.NeighboursOf(site, near);
                sites.ProposersOf(site, near2);
                foreach (SettlementSite neighbour in near.Concat(near2))
                    if (SettlementLayouts.Outranks(neighbour, site)) beside.Add(Wears(neighbour));
                string layout = Wears(site);
                // With two layouts, two taken beside it means every choice clashes. The rule then
                // falls back to the village's own draw rather than picking arbitrarily.
                if (beside.Count >= 2)
                {
                    // Both layouts are taken beside it: it keeps the layout its own draw gave it.
                    bothAround++;
                    if (layout != Seeded(site)) return Say($"    {site.Name} has both layouts beside it from villages that outrank it, and wears '{layout}', not its own draw '{Seeded(site)}'");
                    continue;
                }
                avoiding++;
                if (beside.Contains(layout)) return Say($"    {site.Name} wears '{layout}', which a village that outranks it and is joined to it by road already wears");
            }
            // Deterministic: asking the same world again gives the same villages.
            List<SettlementSite> redone = Villages(new SettlementSites(7, new Flat()), 24, inDisc: false);
            // Compares the maps as sequences. That holds because both lists come from the same
            // sweep order over a world of the same seed.
            if (!Map(villages).SequenceEqual(Map(redone))) return Say("    a second world of the same seed drew its layouts differently");
            Console.WriteLine($"    ({villages.Count} villages on two layouts: {bothAround} had both beside them from villages that outrank them and kept their own draw, {avoiding} chose against what they had beside them)");
            // Both branches must occur at least once, or the flat two-layout country exercised
            // only half the rule.
            return bothAround > 0 && avoiding > 0 || Say("    FLOOR: a flat country on two layouts should have both kinds of village");
        });

    // ---- The switch-offs behave exactly as they did: no library, nothing is drawn; one layout, it is everyone's ----

    private static bool ZeroAndOne()
    {
        bool empty = WithLibrary(Library(0), _ =>
        {
            List<SettlementSite> villages = Villages(new SettlementSites(7, new Flat()), 8, inDisc: false);
            // With an empty library nothing may be drawn or worn. More than 10 villages makes sure
            // the check is not passing vacuously.
            return villages.Count > 10 && villages.All(s => s.Drawn is null && SettlementLayouts.LayoutOf(s) is null);
        });
        bool lone = WithLibrary(Library(1, chance: 0), _ =>
        {
            List<SettlementSite> villages = Villages(new SettlementSites(7, new Flat()), 8, inDisc: false);
            // A lone layout is worn by every village even with chance 0, and nothing is recorded
            // as drawn, since there is no choice to make.
            return villages.Count > 10 && villages.All(s => s.Drawn is null && SettlementLayouts.LayoutOf(s)?.Id == "twins-00");
        });
        return empty && lone || Say($"    no layouts: {empty}; one layout: {lone}");
    }

    // ---- The report ----

    /// <summary>Drawn with: dotnet run -- --selftest-twins SEED [nostory]</summary>
    public static int Report(string[] args)
    {
        // The seed defaults to 4242 when none is given or it does not parse.
        int seed = args.Length > 1 && int.TryParse(args[1], out int parsed) ? parsed : 4242;

        // A seed is made into a world the way the game makes one: the story is laid first, pinning its two towns to
        // their layouts. Pass 'nostory' for a world without it.
        TerrainGenerator generator;
        bool storyLaid = !args.Skip(2).Any(a => a.Equals("nostory", StringComparison.OrdinalIgnoreCase));
        if (storyLaid)
        {
            VoxelWorld world = new(null, seed);
            world.EnterServerMode();
            while (!world.CanGenerate) Thread.Sleep(50);
            generator = world.Generator;
            DayCycle sun = new(IntroTuning.Current.NightHour);
            System.Numerics.Vector3 togo = -sun.SunDirection;
            // The story is laid toward the reverse of the sun's direction projected onto the
            // ground plane, with the landing found from a road, as a new world does.
            StoryWorld story = StoryWorld.LayNew(generator, new System.Numerics.Vector2(togo.X, togo.Z), () => Landfall.AtRoad(world));
            Console.WriteLine($"The story is laid as a new world lays it: the town {story.Town?.Name ?? "-"}, the weaponsmith's {story.Town?.SmithName ?? "-"} (both pinned to their layouts).");
        }
        else
        {
            generator = new TerrainGenerator(seed);
            Console.WriteLine("No story is laid: nothing is pinned.");
        }

        System.Diagnostics.Stopwatch timer = System.Diagnostics.Stopwatch.StartNew();
        List<SettlementSite> sites = Villages(generator.Settlements);
        // Times only the sweep of villages, before the road pairs are gathered.
        double worldMs = timer.ElapsedMilliseconds;
        HashSet<((int, int) From, (int, int) To)> pairs = RoadPairs(generator.Settlements, sites);
        Dictionary<(int X, int Z), SettlementSite> byPlace = sites.ToDictionary(s => (s.X, s.Z));
        List<SettlementSite> changed = sites.Where(s => Wears(s) != Seeded(s)).OrderBy(s => s.Name, StringComparer.Ordinal).ThenBy(s => s.X).ToList();
        Console.WriteLine($"Seed {seed}: {sites.Count} villages in the world's disc, {pairs.Count} pairs joined by a road (the disc swept in {worldMs} ms).");
        Console.WriteLine($"{changed.Count} villages ({changed.Count * 100 / Math.Max(1, sites.Count)}%) are built from another layout than their own draw gave them:");
        foreach (SettlementSite site in changed)
            Console.WriteLine($"  {site.Name,-26} ({site.X,6}, {site.Z,6})  {Seeded(site)}  ->  {Wears(site)}");

        int aliked = pairs.Count(p => Wears(byPlace[p.From]) == Wears(byPlace[p.To]));
        int alikedSeeded = pairs.Count(p => Seeded(byPlace[p.From]) == Seeded(byPlace[p.To]));
        Console.WriteLine($"Pairs joined by a road that wear the same layout: {alikedSeeded} by the old draws, {aliked} now.");
        string Spread(Func<SettlementSite, string> of) => string.Join(", ", SettlementLayouts.All.Select(l => $"{l.Id} {sites.Count(s => of(s) == l.Id) * 100.0 / Math.Max(1, sites.Count):0}%"));
        Console.WriteLine("Villages by layout, before: " + Spread(Seeded));
        Console.WriteLine("                       now: " + Spread(Wears));

        // For comparison: villages near each other that no road joins.
        foreach (int s in new[] { 4, 5, 6 })
        {
            int near = 0, nearAndAlike = 0;
            // Radii of 4, 5 and 6 times 1024 blocks. For example, s = 4 gives 4096. The squared
            // differences are taken as doubles so they cannot overflow int.
            double radius = s * 1024d;
            for (int i = 0; i < sites.Count; i++)
                for (int j = i + 1; j < sites.Count; j++)
                    if (Math.Sqrt((double)(sites[i].X - sites[j].X) * (sites[i].X - sites[j].X)
                        + (double)(sites[i].Z - sites[j].Z) * (sites[i].Z - sites[j].Z)) <= radius
                        && !pairs.Contains(Ordered((sites[i].X, sites[i].Z), (sites[j].X, sites[j].Z))))
                    {
                        near++;
                        if (Wears(sites[i]) == Wears(sites[j])) nearAndAlike++;
                    }
            Console.WriteLine($"Villages within {s} planning cells of each other that no road joins (the rule does not look at them): {near} pairs, {nearAndAlike} wearing the same layout.");
        }
        return 0;
    }

    // ---- It reads the source, not just the behaviour ----

    /// <summary>The source folder under the nearest directory above the executable that holds the solution file.</summary>
    private static string? SourceRoot()
    {
        for (DirectoryInfo? dir = new(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "Belnozo.slnx"))) return Path.Combine(dir.FullName, "src", "Belnozo");
        return null;
    }

    /// <summary>
    /// Line endings are normalised so the substring checks below match whichever endings the files
    /// were checked out with.
    /// </summary>
    private static string Source(string root, params string[] path) => File.ReadAllText(Path.Combine([root, .. path])).Replace("\r\n", "\n");

    /// <summary>Every place that needs a village's layout asks the one answer - the site the world handed out - and none keeps a neighbour loop or a one-level draw of its own: the planner, the town board, the balloon and the village search.</summary>
    private static bool OneAnswer()
    {
        string? root = SourceRoot();
        if (root is null) return Say("    the source tree is not beside the executable, so this check read nothing");
        (string Place, string[] File, string[] Asks)[] readers =
        [
            ("the planner", ["World", "Features", "SettlementSource.cs"], ["SettlementLayouts.LayoutOf(site)"]),
            ("the town board", ["Entities", "TownBoardKeeper.cs"], ["SettlementLayouts.LayoutOf(site)"]),
            ("the balloon", ["Entities", "TravelKeeper.cs"], ["SettlementLayouts.LayoutOf(generator.Settlements.Handed(site))"]),
            ("the village search", ["Core", "VillageSearch.cs"], ["SettlementLayouts.LayoutOf(generator.Settlements.Handed(site))"]),
        ];
        foreach ((string place, string[] file, string[] asks) in readers)
        {
            string text = Source(root, file);
            foreach (string ask in asks)
                if (!text.Contains(ask, StringComparison.Ordinal)) return Say($"    {place} ({string.Join("/", file)}) no longer asks {ask}");
            // The source is searched for NeighbourSites and SettlementLayouts.For( as text. Either
            // one in these files means the reader is choosing a layout itself instead of asking
            // the site.
            if (text.Contains("NeighbourSites", StringComparison.Ordinal) || text.Contains("SettlementLayouts.For(", StringComparison.Ordinal))
                return Say($"    {place} ({string.Join("/", file)}) keeps a neighbour loop or a one-level draw of its own");
        }
        return true;
    }
}
