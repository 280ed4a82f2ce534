/*
 * Runs the homestead command lines, and most of the code is the --drafters command, which Drafters
 * splits three ways. The add mode reads the settlement layout files, picks a group of layouts and
 * tries each member in turn until one takes an office. It then splices the office and its path
 * into that file's raw bytes, reads the bytes back to prove the change only appends, writes the
 * file unless dry, and finally clears the mayor's jobs list. The check mode tests the offices the
 * layouts already hold. The seed mode scans a seed's settlements ring by ring and reports how far
 * each ring's villages are from an office. LayoutJson is the one set of reading options, shared by
 * the folder scan and the read-back, so both see a file the same way.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

/// <summary>The homestead pass's command lines (decisions.md sections 2.3 and 2.5, docs/homestead-r2.md
/// sections 11 and 13): the cost model, the shot, the wild census and the drafters' office census of
/// section 11 HR50, which prints where the layouts of this tree put the office and whether a ring holds it (HR45).</summary>
internal static class HomesteadCli
{
    /// <summary>
    /// Printed when the second word is neither add, check nor a whole-number seed, and the command
    /// then returns 2.
    /// </summary>
    private const string DraftersUsage =
        "usage: Belnozo --drafters <seed> [rings] [list]   the farthest any village is from a drafter's office, by ring (default rings 0-3; target 3,000 voxels in rings 1-3); 'list' names the villages that have one\n" +
        "       Belnozo --drafters add [dry] [every=3] [only=id,id]   ADD the drafter's office to about one village layout in three, and clear the mayor's errands (HR45, HR70a)\n" +
        "       Belnozo --drafters check                      what the layouts of this tree say of their offices (add-only, clear, joined to a street)\n" +
        "  'add' works on the settlements and npc-types of the tree this exe runs in: run the published exe to change the live ones. It only ever APPENDS: a building and the cells of a path.";

    /// <summary>
    /// Property names are camelCase and enums are read by name; ignoring nulls only matters when
    /// writing, and this class only reads with these options.
    /// </summary>
    private static readonly JsonSerializerOptions LayoutJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    internal static int Cost(string[] args) => HomesteadCost.Run(args);

    /// <summary>
    /// Returns 2, the same code the usage failures return.
    /// </summary>
    internal static int NotBuilt(string flag, string package)
    {
        Console.WriteLine($"{flag}: not built yet - package {package} fills it (decisions.md section 3.6).");
        return 2;
    }

    /// <summary>--drafters (docs/homestead-r2.md section 11, HR45 and HR70a): how far the villages of a seed
    /// are from a drafter's office, or - with add - adds the office and the path from it to the street, or -
    /// with check - checks the offices the layouts of this tree hold.</summary>
    internal static int Drafters(string[] args)
    {
        // The add and check words are tested before the seed is parsed, so they never reach
        // int.TryParse; the match is case-sensitive.
        if (args.Length >= 2 && args[1] == "add")
            return AddOffices(args.Skip(2).ToList());
        if (args.Length >= 2 && args[1] == "check")
            return CheckOffices();
        if (args.Length < 2 || !int.TryParse(args[1], out var seed))
        {
            Console.WriteLine(DraftersUsage);
            return 2;
        }
        // The optional ring is clamped to 0 through WorldRings.Count - 1, so -1 becomes 0; a third
        // word that is not a number, such as list, leaves the default of 3.
        var rings = args.Length >= 3 && int.TryParse(args[2], out var r) ? Math.Clamp(r, 0, WorldRings.Count - 1) : 3;
        // list is looked for in every argument, so "--drafters 7 list" scans rings 0-3 and names
        // the office villages.
        return OfficeCoverage(seed, rings, list: args.Contains("list"));
    }

    /// <summary>The layout files of a settlements folder, each with the file they live in; id taken from the
    /// file name when the layout leaves it empty. The file is the splicer's base (LayoutSplice parses the raw
    /// text, so a key this pass does not know keeps its token).</summary>
    private static List<(string Path, SettlementLayout Layout)> LayoutFiles(string folder)
    {
        var files = new List<(string Path, SettlementLayout Layout)>();
        if (!Directory.Exists(folder))
            return files;
        // An ordinal sort gives the same file order on every file system, so the groups and
        // printed lists come out the same from run to run.
        foreach (var path in Directory.EnumerateFiles(folder, "*.json").OrderBy(f => f, StringComparer.Ordinal))
        {
            try
            {
                // A file whose whole content is the JSON null deserializes to null and is passed
                // over without a message.
                var layout = JsonSerializer.Deserialize<SettlementLayout>(File.ReadAllText(path), LayoutJson);
                if (layout == null)
                    continue;
                // The Id filled in here is the key AddOffices uses in its dictionary, so ids must
                // be unique across the folder, since ToDictionary throws on a duplicate key.
                if (string.IsNullOrWhiteSpace(layout.Id))
                    layout.Id = System.IO.Path.GetFileNameWithoutExtension(path);
                files.Add((path, layout));
            }
            catch (Exception ex) when (ex is JsonException or IOException or NotSupportedException)
            {
                Console.WriteLine($"  (skipping unreadable layout {System.IO.Path.GetFileName(path)}: {ex.Message})");
            }
        }
        return files;
    }

    /// <summary>
    /// Passed as the size lookup to DrafterOffices.Find and Problem; it gives null when the library
    /// has no structure of that name.
    /// </summary>
    private static (int X, int Z)? SizeOfStructure(string name)
    {
        var structure = StructureLibrary.Find(name);
        return structure == null ? null : (structure.SizeX, structure.SizeZ);
    }

    /// <summary>--drafters add: into the layout files of the settlements folder this exe runs in append the
    /// drafter's office and the path from it to the street, and clear the mayor's errands list.</summary>
    private static int AddOffices(List<string> words)
    {
        // List.Remove takes out only the first dry, so a second dry falls through the loop below
        // and is rejected as an unknown word.
        var dry = words.Remove("dry");
        var every = 3;
        HashSet<string>? only = null;
        foreach (var w in words)
        {
            // Zero, a negative number or a non-numeric every= value fails this guard, also fails
            // the only= test and ends in the error branch.
            if (w.StartsWith("every=", StringComparison.Ordinal)
                && int.TryParse(w.AsSpan(6), out var n) && n >= 1)
                every = n;
            else if (w.StartsWith("only=", StringComparison.Ordinal))
                only = new HashSet<string>(w.Substring(5).Split(',', StringSplitOptions.RemoveEmptyEntries));
            else
            {
                Console.WriteLine($"--drafters add: '{w}' is not dry, every=N or only=id,id");
                return 2;
            }
        }
        // A null shape means there is no structure to place, and nothing in the folder is read.
        var office = DrafterOffices.ShapeOf(StructureLibrary.Find(DrafterOffices.Structure));
        if (office == null)
        {
            Console.WriteLine($"--drafters add: this tree has no structure '{DrafterOffices.Structure}' with a front door (+X) - nothing to place.");
            return 1;
        }
        var folder = Paths.Settlements;
        var files = LayoutFiles(folder);
        var layouts = files.Select(f => f.Layout).ToList();
        var byId = files.ToDictionary(f => f.Layout.Id, f => f, StringComparer.Ordinal);
        // With only=, each listed id becomes a group of its own, in ordinal order, so every listed
        // layout gets its own attempt; without it, DrafterOffices.Groups decides the grouping from
        // the every value.
        var groups = only == null
            ? DrafterOffices.Groups(layouts, every)
            : new List<IReadOnlyList<string>>(only.Where(byId.ContainsKey).OrderBy(id => id, StringComparer.Ordinal).Select(id => (IReadOnlyList<string>)[id])).AsReadOnly();
        Console.WriteLine($"The drafter's office into the layouts of {folder} ({layouts.Count} layouts; one office to every {every} that can take it){(dry ? " - DRY, nothing is written" : "")}:");
        Console.WriteLine();
        // Reasons for leaving layouts out are printed only for the grouped run, not when the ids
        // are given by hand.
        if (only == null)
            foreach (var l in files.Select(f => f.Layout).OrderBy(l => l.Id, StringComparer.Ordinal))
            {
                var why = DrafterOffices.NotACandidate(l, layouts);
                if (why != null)
                    Console.WriteLine($"  {l.Id,-44} - not a candidate: {why}");
            }
        var placed = 0;
        var had = 0;
        var skippedNoSpot = 0;
        foreach (var group in groups)
        {
            // If any member of a group already has an office, no member is tried, so a group never
            // gets a second office.
            var already = group.FirstOrDefault(id => HasOffice(byId[id].Layout));
            if (already != null)
            {
                had++;
                Console.WriteLine($"  {already,-44} - has its office already; its group of {group.Count} is left as it is");
                continue;
            }
            // Members are tried in order and the loop breaks after the first success, so a group
            // gets at most one office, and a member with no legal spot hands the attempt to the
            // next.
            foreach (var id in group)
            {
                var (path, layout) = byId[id];
                var label = $"{id,-44}";
                var placement = DrafterOffices.Find(layout, office.Value, SizeOfStructure, out var reason);
                if (placement == null)
                {
                    skippedNoSpot++;
                    Console.WriteLine($"  {label} - SKIPPED, no legal spot: {reason}");
                    continue;
                }
                // after is the expected result in memory; the raw bytes below are checked against
                // it.
                var after = DrafterOffices.With(layout, placement);
                // Splicing the raw file, not reserializing the model, keeps keys and text this
                // pass does not know.
                var bytes = File.ReadAllBytes(path);
                bytes = LayoutSplice.Append(bytes, "buildings",
                    [LayoutSplice.Element(new SettlementLayoutBuilding { Structure = DrafterOffices.Structure, X = placement.X, Z = placement.Z, Rotation = placement.Rotation })]);
                bytes = LayoutSplice.Append(bytes, "roads",
                    [.. placement.Path.Select(c => LayoutSplice.Element(new SettlementLayoutCell { X = c.X, Z = c.Z }))]);
                // The spliced bytes are read back with the same options as the scan, so the checks
                // below compare like with like.
                var back = JsonSerializer.Deserialize<SettlementLayout>(bytes, LayoutJson)!;
                // The Id taken from the file name is restored here, so the add-only check compares
                // layouts whose ids match.
                if (back.Id.Length == 0)
                    back.Id = layout.Id;
                // Three checks, each run only if the one before it passed: the layout built in
                // memory, the file as read back, then the counts. For example, 12 buildings, 40
                // roads and a 5-cell path must read back as 13 and 45.
                var why2 = DrafterOffices.AddOnly(layout, after) ?? DrafterOffices.AddOnly(layout, back)
                    ?? (back.Buildings.Count == layout.Buildings.Count + 1
                        && back.Roads.Count == layout.Roads.Count + placement.Path.Count
                            ? null : "the file does not read back as the layout plus its office and path");
                if (why2 != null)
                {
                    Console.WriteLine($"  {label} - REFUSED, not add-only: {why2}");
                    // A refusal ends the whole run with 1; files already written stay written, and
                    // the mayor's jobs are left alone.
                    return 1;
                }
                // A dry run does everything except write the file, so its counts and messages
                // match a real run.
                if (!dry)
                    File.WriteAllBytes(path, bytes);
                placed++;
                // The step count is PathSteps less one, never below zero: 6 gives 5 steps and 0
                // gives 0.
                Console.WriteLine($"  {label} - office at ({placement.X}, {placement.Z}) turned {placement.Rotation}, a path of {placement.Path.Count} cells in {Math.Max(0, placement.PathSteps - 1)} steps to the street{(dry ? "" : " - WRITTEN")}");
                break;
            }
        }
        Console.WriteLine();
        Console.WriteLine($"{placed} placed, {had} groups already had one, {skippedNoSpot} layouts skipped for want of a legal spot.");
        // Reached after every group is done without a refusal, even when nothing was placed.
        ClearMayorJobs(dry);
        return 0;
    }

    /// <summary>
    /// The structure name is matched ignoring case; CheckOffices and OfficeCoverage repeat the same
    /// test inline.
    /// </summary>
    private static bool HasOffice(SettlementLayout layout) =>
        layout.Buildings.Any(b => b.Structure.Equals(DrafterOffices.Structure, StringComparison.OrdinalIgnoreCase));

    private static void ClearMayorJobs(bool dry)
    {
        var path = Path.Combine(Paths.NpcTypes, "mayor.json");
        Console.WriteLine();
        if (!File.Exists(path))
        {
            Console.WriteLine($"No {path}: the mayor's errands stay as they are.");
            return;
        }
        var old = File.ReadAllBytes(path);
        // Comparing the bytes tells whether there was anything to clear; if nothing changed, the
        // file is not rewritten.
        var @new = LayoutSplice.Clear(old, "jobs");
        if (old.AsSpan().SequenceEqual(@new))
        {
            Console.WriteLine($"{path}: the mayor offers no errands already.");
            return;
        }
        if (!dry)
            File.WriteAllBytes(path, @new);
        Console.WriteLine($"{path}: the mayor's errands (the jobs list) cleared{(dry ? " - DRY" : "")}.");
    }

    /// <summary>--drafters check: the layouts of this tree, each one's office (or its absence) checked
    /// against the rules (HR70a).</summary>
    private static int CheckOffices()
    {
        // The pattern takes the value out of the nullable shape, so office is a plain value below.
        if (DrafterOffices.ShapeOf(StructureLibrary.Find(DrafterOffices.Structure)) is not { } office)
        {
            Console.WriteLine("--drafters check: this tree has no drafter's office structure.");
            return 1;
        }
        var files = LayoutFiles(Paths.Settlements);
        var offices = 0;
        var wrong = 0;
        foreach (var (_, layout) in files.OrderBy(f => f.Layout.Id, StringComparer.Ordinal))
        {
            var has = layout.Buildings.Any(b => b.Structure.Equals(DrafterOffices.Structure, StringComparison.OrdinalIgnoreCase));
            // Problem is only asked about layouts that hold an office; a layout without one is
            // counted neither as an office nor as wrong.
            var problem = has ? DrafterOffices.Problem(layout, office, SizeOfStructure) : null;
            if (has)
                offices++;
            if (problem != null)
                wrong++;
            Console.WriteLine($"  {layout.Id,-44} {(has ? problem == null ? "has an office, as the rules ask" : "OFFICE WRONG: " + problem : "no office")}");
        }
        Console.WriteLine($"{offices} of {files.Count} layouts hold an office; {wrong} wrong.");
        // Exits 1 if any office breaks the rules, so a script can stop on it.
        return wrong == 0 ? 0 : 1;
    }

    /// <summary>--drafters: how far the villages of this seed are from a drafter's office, out to the OUTER
    /// edge of the last ring asked for. HR45's target is "no village stands farther than about 3,000 voxels from a
    /// drafter's office". <paramref name="list"/> also names the villages that have one. When a ring is past
    /// the target, it also works out what an office in every layout that can take one would reach.</summary>
    private static int OfficeCoverage(int seed, int rings, bool list = false)
    {
        var generator = new TerrainGenerator(seed);
        var reach = WorldRings.OuterRadiusVoxels(rings);
        // The scan half-width is reach divided by 1024, plus one: a reach of 5,000 gives 5, a
        // square of 11 by 11 cells from -5 to 5.
        var limit = reach / 1024 + 1;
        Console.WriteLine($"Seed {seed}: the villages out to ring {rings} ({reach} voxels), and how far each ring's villages are from a drafter's office.");
        var villages = new List<DrafterOffices.VillageSpot>();
        // The same site can come back from more than one cell, and seen makes sure each one is
        // counted once.
        var seen = new HashSet<(int, int)>();
        for (var rz = -limit; rz <= limit; rz++)
        for (var rx = -limit; rx <= limit; rx++)
        {
            if (generator.Settlements.In(rx, rz) is not { } site || !seen.Add((site.X, site.Z)))
                continue;
            var ring = WorldRings.RingAt(site.X, site.Z);
            if (ring > rings)
                continue;
            var layout = SettlementLayouts.LayoutOf(site);
            // A site without a layout counts as having no office, and its id is null.
            var has = layout != null && layout.Buildings.Any(b => b.Structure.Equals(DrafterOffices.Structure, StringComparison.OrdinalIgnoreCase));
            villages.Add(new DrafterOffices.VillageSpot(ring, site.X, site.Z, has, layout?.Id));
        }
        if (list)
        {
            Console.WriteLine();
            // The squared distance is summed in long because at X = 50,000 the square alone, 2.5
            // billion, passes int.MaxValue.
            foreach (var v in villages.Where(s => s.HasOffice).OrderBy(s => s.Ring).ThenBy(s => (long)s.X * s.X + (long)s.Z * s.Z))
                Console.WriteLine($"  office village: ring {v.Ring} at ({v.X}, {v.Z}), {Math.Sqrt((double)v.X * v.X + (double)v.Z * v.Z):F0} voxels from the origin");
        }
        Console.WriteLine();
        Console.WriteLine("  RING                  VILLAGES  WITH AN OFFICE  FARTHEST FROM ONE (voxels)");
        var over = false;
        foreach (var row in DrafterOffices.Coverage(villages, rings))
        {
            // Infinity comes back when no village in the scan has an office.
            var far = double.IsInfinity(row.Farthest) ? "no office anywhere" : $"{row.Farthest,8:F0}";
            // Only rings 1 to 3 with villages can miss the 3,000-voxel target; ring 0 never marks
            // a row.
            var mark = row.Ring is >= 1 and <= 3 && row.Villages > 0 && row.Farthest > 3000;
            over |= mark;
            Console.WriteLine($"  {row.Ring} {WorldRings.NameOf(row.Ring),-16} {row.Villages,8}  {row.WithOffice,14}  {far}{(mark ? $"   OVER THE {3000:N0} TARGET" : "")}");
        }
        Console.WriteLine();
        // The exit code is 0 whether or not a ring misses the target; the verdict is only printed.
        if (!over)
        {
            Console.WriteLine($"Every village of rings 1-3 is within {3000:N0} voxels of a drafter's office.");
            return 0;
        }
        Console.WriteLine($"A ring is past the {3000:N0}-voxel target.");
        if (DrafterOffices.ShapeOf(StructureLibrary.Find(DrafterOffices.Structure)) is not { } shape)
        {
            Console.WriteLine("  (this tree has no drafter's office structure, so what the script could do is not worked out)");
            return 0;
        }
        var layouts = SettlementLayouts.All;
        // The predicate counts a layout as able to take an office when Find gives it a legal spot;
        // the reason is thrown away.
        var ceiling = DrafterOffices.CeilingOf(villages, rings, layouts, candidate => DrafterOffices.Find(candidate, shape, SizeOfStructure, out _) != null);
        Console.WriteLine($"  Layouts an office may go in (village layouts that are not ruins, the story's or the smith's): {ceiling.Candidates}. With an office already or a legal spot for one: {ceiling.Holding}. With none: {ceiling.NoSpot.Count}" + (ceiling.NoSpot.Count > 0 ? $" ({string.Join(", ", ceiling.NoSpot)}; --drafters add dry says why)." : "."));
        // One farthest distance is printed for each of rings 1-3 that has villages, joined by " /
        // ".
        Console.WriteLine($"  An office in EVERY one that can take it (--drafters add every=1) would leave the farthest village at {string.Join(" / ", ceiling.Rows.Where(r => r.Ring is >= 1 and <= 3 && r.Villages > 0).Select(r => double.IsInfinity(r.Farthest) ? "no office" : $"{r.Farthest:N0}"))} voxels (rings 1-3): " + (ceiling.ReachesTarget ? "within" : "still past") + " the target.");
        Console.WriteLine(ceiling.ReachesTarget
            ? "  --drafters add every=1 reaches it."
            : "  No setting of --drafters add reaches it, so more layouts with a free spot is not the answer: it is another layout (hand-placed in the Settlement Forge), an office in a layout the rules leave out, or a different target - the Gamemaker's to choose (docs/homestead-r2.md section 11).");
        return 0;
    }

    /// <summary>--shot (docs/homestead-r2.md sections 12-13).</summary>
    internal static int Shot(string[] args) => HomesteadShot.Run(args);

    /// <summary>--wild (docs/homestead-r5.md sections 2.3, 2.4 and 3): the census of the places that are none
    /// of the village rings; 'nearest' for the nearest of them.</summary>
    internal static int Wild(string[] args) =>
        args.Length >= 2 && args[1] == "nearest" ? WildCensus.Nearest(args) : WildCensus.Run(args);
}
