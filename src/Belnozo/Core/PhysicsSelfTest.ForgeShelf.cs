using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Silk.NET.Input;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    /// <summary>
    /// A design's name stays with the design at a naming bench. This covers a new design named
    /// on the header line, a design of the other shape, a shelf pattern opened and saved, an
    /// heirloom brought in from the bag, and a design left on the bench and come back to. It
    /// also covers a name typed but never confirmed. On the Gamemaker's side, a clone of an
    /// authored entry is forged as a copy, and an entry opened with EDIT DESIGN keeps its own name.
    /// </summary>
    private static bool NamesStayWithTheirDesigns(NamingBench bench, ItemDatabase library, UiRenderer ui, Widgets widgets)
    {
        // This ends the check as a setup failure rather than a finding, and it closes the session
        // so the next step does not start on a bench that is still open.
        bool Floor(string what)
        {
            Console.WriteLine("    FLOOR: " + what);
            BenchSession.Close();
            return false;
        }

        var player = new Player();
        // Taught, so the bench can be used, and with wood enough for every design below.
        foreach (var training in bench.Taught)
            player.Learn(training);
        player.GiveMaterial(ForgeMaterial.Wood, 400);

        // A pattern on the player's own shelf.
        new ItemDatabase(Paths.PlayerItems, false).Save(bench.Drawing("probe_pattern", "Probe Pattern"));
        // Two authored entries in the Gamemaker's library.
        library.Save(bench.Drawing("authored_first", "Authored First"));
        library.Save(bench.Drawing("authored_second", "Authored Second"));

        // The heirloom must fit in the bag to be brought in later.
        var heirloom = bench.Drawing("probe_heirloom", "Probe Heirloom");
        // If the bag is already too full, the MODIFY WHAT YOU CARRY step later on could not find
        // the heirloom, and a failure there would be blamed on naming.
        if (!Fits(player, heirloom))
        {
            Console.WriteLine("    FLOOR: the bag would not take the heirloom");
            return false;
        }
        var finished = new List<ItemDefinition>();
        // Each finished item is collected here, and the upgrade flag is ignored.
        bench.Finished((item, upgrade) => finished.Add(item));

        var lines = new List<string>();
        // The header click handler starts out null, and a null value after StartFirst means the
        // header line cannot be clicked.
        Action rename = null;

        // The player steps up to the bench: the session opens on their bag, and the bench reads
        // their shelf afresh. Whatever design was left on the bench stays there.
        void StartDesign()
        {
            BenchSession.Open(bench.Bench, player);
            bench.ReloadMine();
        }

        // One frame of the bench, and the line its header shows; the header's click handler is
        // kept in rename.
        string Header()
        {
            ui.Begin(TalkWidth, TalkHeight);
            widgets.BeginFrame(new Vector2(-1f, -1f));
            bench.Draw(TalkWidth, TalkHeight);
            rename = ForgeChrome.BenchLineAction;
            return ForgeChrome.BenchLine ?? "";
        }

        // Clicks the header line and types the name over whatever was there, pressing Enter
        // only when asked to. False when the header line could not be clicked.
        bool ClickForName(string name, string what, bool enter)
        {
            Header();
            if (rename == null)
            {
                lines.Add(what + " has a header line that cannot be clicked to name it");
                return false;
            }
            rename();
            // Twenty-two is the longest name a bench takes, so this many backspaces clear any.
            for (int i = 0; i < 22; i++)
                bench.Press(Key.Backspace);
            foreach (char letter in name)
                bench.Type(letter);
            if (enter)
                bench.Press(Key.Enter);
            return true;
        }

        // CRAFT on what is on the bench, and the item it made, or null when it made nothing.
        ItemDefinition FinishedItem()
        {
            finished.Clear();
            bench.Craft();
            return finished.Count > 0 ? finished[^1] : null;
        }

        // The name an id has on the player's shelf, read back from its file.
        string Reread(string id)
        {
            var shelf = new ItemDatabase(Paths.PlayerItems, false);
            shelf.Load();
            return shelf.Find(id)?.Name;
        }

        bool IsHeirloom(ItemDefinition item) => item.Id == heirloom.Id;

        StartDesign();

        bench.StartFirst();
        string headerAtBench = Header();
        if (!headerAtBench.StartsWith(bench.First, StringComparison.Ordinal) || rename == null)
            return Floor($"a new {bench.First} on a fresh {bench.Name} reads \"{headerAtBench}\" on the header" +
                (rename == null ? ", and the line cannot be clicked to name it" : ""));
        ClickForName("Moonblade", "a new " + bench.First + " on a fresh bench", true);

        // Laying blocks changes the design, and the name has to survive that change.
        bench.Lay(6);
        string afterBump = Header();
        ItemDefinition kept = FinishedItem();
        if (!afterBump.StartsWith("MOONBLADE", StringComparison.Ordinal) || kept?.Name != "Moonblade")
            return Floor($"a {bench.First} named Moonblade reads \"{afterBump}\" on the header and was made as " +
                (kept == null ? "nothing" : "\"" + kept.Name + "\""));

        // A design of the other shape, put on the bench after Moonblade was made.
        StartDesign();
        bench.StartOther();
        string otherHeader = Header();
        bench.Lay(6);
        string otherOwn = bench.OwnName();
        ItemDefinition otherKept = FinishedItem();
        if (otherKept == null)
            return Floor("a new " + bench.Other + " with blocks laid on it was not made");
        // The header must already read the new design.
        if (!otherHeader.StartsWith(bench.Other, StringComparison.Ordinal))
            lines.Add($"a new {bench.Other}, put on the bench after Moonblade was made, reads \"{otherHeader}\" on the header");
        // Its own drawing names it, too.
        if (otherKept.Name != otherOwn)
            lines.Add($"a new {bench.Other}, put on the bench after Moonblade was made, was made as \"{otherKept.Name}\", not \"{otherOwn}\"");

        StartDesign();
        bench.StartFirst();
        if (!ClickForName("Stormcleaver", "a new " + bench.First + " put on the bench after Moonblade was made", true))
            return Floor("the header line over a new design could not be clicked to name it");

        // Stormcleaver is thrown away and a shelf design opened: it must still read as its own.
        bench.Tab.DiscardWork();
        if (bench.Pick(false, item => item.Id == "probe_pattern") == null)
            return Floor("LOAD DESIGNS at the " + bench.Name + " did not open Probe Pattern off the shelf");
        string opened = Header();
        ItemDefinition openedKept = FinishedItem();
        if (openedKept == null)
            return Floor("Probe Pattern, off LOAD DESIGNS, was not made");
        if (!opened.StartsWith("PROBE PATTERN", StringComparison.Ordinal))
            lines.Add($"Probe Pattern, opened off LOAD DESIGNS after a design named Stormcleaver was thrown away, reads \"{opened}\" on the header");
        if (openedKept.Name != "Probe Pattern" || Reread("probe_pattern") != "Probe Pattern")
            lines.Add($"Probe Pattern, made after a design named Stormcleaver was thrown away, was made as \"{openedKept.Name}\" " +
                $"and is \"{Reread("probe_pattern")}\" on the shelf");

        // The shelf design opened again, named Nightfang and saved: the write lands on the
        // shelf design's id.
        StartDesign();
        if (bench.Pick(false, item => item.Id == "probe_pattern") == null)
            return Floor("LOAD DESIGNS at the " + bench.Name + " did not open Probe Pattern off the shelf a second time");
        ClickForName("Nightfang", "Probe Pattern, opened off LOAD DESIGNS", true);
        // The save has to land on probe_pattern's own id, so a re-read of that id gives Nightfang.
        bench.SaveDesign();
        string savedHeader = Header();
        ItemDefinition savedAs = FinishedItem();
        if (!savedHeader.StartsWith("NIGHTFANG", StringComparison.Ordinal)
            || savedAs?.Name != "Nightfang" || Reread("probe_pattern") != "Nightfang")
            lines.Add($"a pattern named Nightfang and kept with SAVE DESIGN reads \"{savedHeader}\" on the header, was made as " +
                (savedAs == null ? "nothing" : "\"" + savedAs.Name + "\"") +
                $", and is \"{Reread("probe_pattern")}\" on the shelf");

        // MODIFY WHAT YOU CARRY: the heirloom in the bag, brought in and added to.
        StartDesign();
        if (bench.Pick(true, IsHeirloom) == null)
            return Floor("MODIFY WHAT YOU CARRY at the " + bench.Name + " did not open the Probe Heirloom in the bag");
        string carriedHeader = Header();
        bench.Lay(2);
        string improvedName = bench.OwnName();
        ItemDefinition improved = FinishedItem();
        if (improved == null)
            return Floor("the Probe Heirloom, brought in and added to, was not made");
        if (!carriedHeader.StartsWith("PROBE HEIRLOOM", StringComparison.Ordinal))
            lines.Add($"the Probe Heirloom, brought in through MODIFY WHAT YOU CARRY after Nightfang was made, reads \"{carriedHeader}\" on the header");
        // It keeps its own name or takes the bench's, and the heirloom itself is not renamed.
        if (improved.Name != "Probe Heirloom" && improved.Name != improvedName)
            lines.Add($"the Probe Heirloom, improved after Nightfang was made, was made as \"{improved.Name}\", neither itself nor a \"{improvedName}\"");
        // The heirloom object that was put in the bag must not be renamed by the bench.
        if (heirloom.Name != "Probe Heirloom")
            lines.Add($"the Probe Heirloom, improved after Nightfang was made, is itself now called \"{heirloom.Name}\"");

        // A new design named Duskfang and kept with SAVE DESIGN.
        StartDesign();
        bench.StartFirst();
        bench.Lay(6);
        ClickForName("Duskfang", "a new " + bench.First + " put on the bench after the Probe Heirloom was improved", true);
        bench.SaveDesign();
        // Unsaved work left after SAVE DESIGN would make LEAVE ask the player, so the design would
        // not stay parked for the reopen step.
        if (bench.Tab.HasUnsavedWork)
            return Floor("a design kept with SAVE DESIGN still has unsaved work, so LEAVE would ask rather than leave it on the bench");

        // Left on the bench and come back to, it still reads as Duskfang.
        BenchSession.Close();
        StartDesign();
        string reopenedHeader = Header();
        ItemDefinition reopened = FinishedItem();
        if (!reopenedHeader.StartsWith("DUSKFANG", StringComparison.Ordinal) || reopened?.Name != "Duskfang")
            lines.Add($"a design named Duskfang, left on the bench and come back to, reads \"{reopenedHeader}\" on the header and was made as " +
                (reopened == null ? "nothing" : "\"" + reopened.Name + "\""));

        // Named Emberwake without Enter: made under that name, and the typing ends once the
        // bench is left.
        StartDesign();
        bench.StartFirst();
        bench.Lay(6);
        // Passing false types the name without pressing Enter, so CRAFT happens while the name is
        // still being typed.
        ClickForName("Emberwake", "a new " + bench.First + " put on the bench after Duskfang was made", false);
        if (!bench.Typing())
            return Floor("clicking the header line did not start the name being typed");
        ItemDefinition crafted = FinishedItem();
        if (crafted == null)
            return Floor("a design being named Emberwake, made with CRAFT mid-name, was not made");
        if (crafted.Name != "Emberwake")
            lines.Add($"a design being named Emberwake, made with CRAFT before Enter was pressed, was made as \"{crafted.Name}\"");
        StartDesign();
        // This is read before Close, because Close would end any typing and hide the fault.
        bool stillTyping = bench.Typing();
        BenchSession.Close();

        if (stillTyping)
            lines.Add("CRAFT pressed while Emberwake was being typed left the bench taking keystrokes when it was opened again, with no design on it to name");
        // The Gamemaker's half needs no open player session; one left open would put the clone on
        // the player's bench.
        if (BenchSession.Active)
            return Floor("a bench session was still open for the Gamemaker's half");

        // The Gamemaker's half: a clone of an authored entry forged, then an authored entry
        // opened with EDIT DESIGN and saved.
        if (!bench.Clone(item => item.Id == "authored_first"))
            return Floor("CLONE at the Gamemaker's " + bench.Name + " put no copy of Authored First on the bench");
        string clonedHeader = Header();
        // Only the items finished by this save are counted, so exactly one is expected.
        finished.Clear();
        bool clonedKept = bench.Tab.TrySaveWork();
        ItemDefinition cloneKept = finished.Count == 1 ? finished[0] : null;
        if (!clonedKept || cloneKept == null)
            return Floor("the Gamemaker's FORGE on a clone of Authored First made nothing");
        if (!clonedHeader.StartsWith("AUTHORED FIRST COPY", StringComparison.Ordinal))
            lines.Add($"a clone of Authored First reads \"{clonedHeader}\" on the header");
        // The clone is a new entry named as a copy; the original keeps its name.
        if (cloneKept.Name != "Authored First Copy" || cloneKept.Id == "authored_first"
            || library.Find("authored_first")?.Name != "Authored First")
            lines.Add($"a clone of Authored First was forged as \"{cloneKept.Name}\" ({cloneKept.Id}), " +
                $"and Authored First is now \"{library.Find("authored_first")?.Name}\"");

        // A second clone is put on the bench so that EDIT DESIGN opens over a clone that is still
        // sitting there.
        if (!bench.Clone(item => item.Id == "authored_first") || bench.Tab.HasUnsavedWork)
            return Floor("a second clone of Authored First did not go on the bench with nothing unsaved");
        var second = library.Find("authored_second");
        if (second == null)
            return Floor("the library lost Authored Second");
        bench.EditDesign(second);
        string editedHeader = Header();
        finished.Clear();
        bool resaved = bench.Tab.TrySaveWork();
        // The library is reloaded from disk to prove that the file, and not only the in-memory
        // entry, kept the name.
        var reloaded = new ItemDatabase(library.Directory, false);
        reloaded.Load();
        if (!resaved || finished.Count != 1)
            return Floor("the Gamemaker's SAVE CHANGES on Authored Second did not finish once");
        if (!editedHeader.StartsWith("AUTHORED SECOND", StringComparison.Ordinal))
            lines.Add($"Authored Second, opened with EDIT DESIGN over a clone of Authored First left on the bench, reads \"{editedHeader}\" on the header");
        if (library.Find("authored_second")?.Name != "Authored Second"
            || reloaded.Find("authored_second")?.Name != "Authored Second")
            lines.Add($"SAVE CHANGES on Authored Second, opened over a clone left on the bench, left the library's entry named " +
                $"\"{library.Find("authored_second")?.Name}\" and its file \"{reloaded.Find("authored_second")?.Name}\"");

        foreach (string line in lines)
            Console.WriteLine("    " + line);
        if (lines.Count == 0)
            Console.WriteLine("    after Moonblade a new " + bench.Other + " read and was made as itself, as did a pattern after Stormcleaver was thrown away and an heirloom after Nightfang; Nightfang saved and Duskfang left on the bench kept their names; CRAFT mid-name ended the typing; a clone was forged as Authored First Copy, and its name never reached Authored Second");
        return lines.Count == 0;
    }

    /// <summary>
    /// The shelf checks, run at the weapon bench and at the armour bench.
    /// </summary>
    private static int RunForgeShelfChecks()
    {
        int failures = 0;
        failures += Check("a design carried off a weapon bench saves back to the shelf it came from: the Gamemaker's library is not touched by a player's sword, and their own entry still saves to the library", () =>
            WithShelfScratch((library, widgets) =>
            {
                var forge = new ForgeScreen(widgets, library);
                return ShelfTravelsWithTheDesign(new ShelfBench
                {
                    Name = "weapon bench",
                    Bench = BenchKind.Weapon,
                    Taught = new[] { Trainings.For(ForgeWeaponKind.Sword) },
                    Drawing = (id, name, blocks) =>
                    {
                        var drawing = new ForgeDesign(ForgeWeaponKind.Sword);
                        Fill(drawing, ForgeMaterial.Wood, blocks);
                        var item = drawing.ToItemDefinition();
                        item.Id = id;
                        item.Name = name;
                        return item;
                    },
                    Natural = () => new ForgeDesign(ForgeWeaponKind.Sword).ToItemDefinition().Name,
                    Blocks = item => item.Forge?.Cells.Count ?? 0,
                    Print = item => ForgeChrome.Fingerprint(item.Forge),
                    Tab = forge,
                    ReloadMine = forge.ReloadMine,
                    StartNew = () => forge.StartDesignForChecks(ForgeWeaponKind.Sword),
                    EditDesign = forge.EditDesign,
                    SaveDesign = forge.SaveDesignForChecks,
                    Lay = wanted =>
                    {
                        var design = forge.DesignForChecks;
                        if (design == null)
                            return 0;
                        int before = design.BlockCount();
                        Fill(design, ForgeMaterial.Wood, wanted);
                        return design.BlockCount() - before;
                    },
                    OnBench = () => forge.DesignForChecks?.BlockCount() ?? 0,
                    BenchPrint = () => ForgeChrome.Fingerprint(forge.DesignForChecks?.ToBlueprint()),
                    Pick = forge.PickForChecks,
                }, library);
            })
        );
        failures += Check("a design carried off an armour bench saves back to the shelf it came from: the Gamemaker's library is not touched by a player's helm, and their own entry still saves to the library", () =>
            WithShelfScratch((library, widgets) =>
            {
                var forge = new ArmourForgeScreen(widgets, library);
                return ShelfTravelsWithTheDesign(new ShelfBench
                {
                    Name = "armour bench",
                    Bench = BenchKind.Armour,
                    Taught =
                    [
                        Trainings.For(ArmourPieceKind.Helmet),
                    ],
                    Drawing = (id, name, blocks) =>
                    {
                        var drawing = new ArmourForgeDesign(ArmourPieceKind.Helmet);
                        LayOnInnerShell(drawing, blocks);
                        var item = drawing.ToItemDefinition();
                        item.Id = id;
                        item.Name = name;
                        return item;
                    },
                    Natural = () => new ArmourForgeDesign(ArmourPieceKind.Helmet).ToItemDefinition().Name,
                    Blocks = item => item.ArmourForge?.Cells.Count ?? 0,
                    Print = item => ForgeChrome.Fingerprint(item.ArmourForge),
                    Tab = forge,
                    ReloadMine = forge.ReloadMine,
                    StartNew = () => forge.StartDesignForChecks(ArmourPieceKind.Helmet),
                    EditDesign = forge.EditDesign,
                    SaveDesign = forge.SaveDesignForChecks,
                    Lay = wanted => { var design = forge.DesignForChecks; return design == null ? 0 : LayOnInnerShell(design, wanted); },
                    OnBench = () => forge.DesignForChecks?.BlockCount() ?? 0,
                    BenchPrint = () => ForgeChrome.Fingerprint(forge.DesignForChecks?.ToBlueprint()),
                    Pick = forge.PickForChecks,
                }, library);
            })
        );
        return failures;
    }

    /// <summary>
    /// A fresh shelf and a fresh library for the run, and the shelf put back where it was after,
    /// with the scratch folder deleted.
    /// </summary>
    private static bool WithShelfScratch(Func<ItemDatabase, Widgets, bool> body)
    {
        // A session already open would mean nothing here runs on a fresh bench.
        if (BenchSession.Active)
        {
            Console.WriteLine("    FLOOR: a bench session was already open, so nothing here would be a fresh bench");
            return false;
        }

        // Each run gets its own folder under the temp path, so a leftover folder or a second run
        // cannot feed old shelf files into this one.
        string scratch = Path.Combine(Path.GetTempPath(), "belnozo_forgeshelf_" + Guid.NewGuid().ToString("N"));
        // The player's shelf path is swapped for the run and must be put back in the finally, or
        // later checks and the game itself would read and write the scratch shelf.
        string savedOverride = Paths.PlayerItemsOverride;
        try
        {
            Paths.PlayerItemsOverride = Path.Combine(scratch, "shelf");
            return body(new ItemDatabase(Path.Combine(scratch, "library"), false), new Widgets(new UiRenderer()));
        }
        finally
        {
            // Closed before the override goes, and the header line hooks cleared with it.
            BenchSession.Close();
            Paths.PlayerItemsOverride = savedOverride;
            // These static header hooks outlive the screens, so they are cleared here or the next
            // check would start with a click handler still bound to this run's bench.
            ForgeChrome.BenchLine = null;
            ForgeChrome.BenchLineAction = null;
            // A failed delete is swallowed so that cleanup can never hide the check's own result,
            // but it may leave the scratch folder behind.
            try { Directory.Delete(scratch, true); } catch { }
        }
    }

    /// <summary>Every file on a bench's shelf, so a check can say what a save wrote and where.</summary>
    private static Dictionary<string, string> ShelfFiles(string directory) =>
        Directory.EnumerateFiles(directory, "*.json")
            .ToDictionary(Path.GetFileName, File.ReadAllText, StringComparer.OrdinalIgnoreCase);

    /// <summary>What differs between two reads of a shelf: a file written, rewritten, or deleted.</summary>
    private static string ShelfChanges(Dictionary<string, string> before, Dictionary<string, string> after)
    {
        var changes = new List<string>();
        // A file that is unchanged gives an empty entry, and those entries are dropped at the
        // join, so an empty result means the shelf is unchanged.
        foreach (var (file, content) in after)
            changes.Add(!before.TryGetValue(file, out string earlier) ? file + " was written"
                : earlier != content ? file + " was rewritten" : "");
        // Deletions are only visible as keys that were present before, so the two dictionaries are
        // walked in both directions.
        foreach (string file in before.Keys)
            if (!after.ContainsKey(file)) changes.Add(file + " was deleted");
        return string.Join(", ", changes.Where(s => s.Length > 0));
    }

    /// <summary>
    /// A design carried off a player's own bench saves back to the player's own shelf under both
    /// of the Gamemaker's buttons, SAVE DESIGN and SAVE CHANGES, and never into the authored
    /// library. The Gamemaker's own entry, left on the bench while they walk the Portal, still
    /// saves into the library. An authored entry parked at a player's bench never lands on the
    /// player's shelf.
    /// </summary>
    private static bool ShelfTravelsWithTheDesign(ShelfBench bench, ItemDatabase library)
    {
        bool Floor(string what)
        {
            Console.WriteLine("    FLOOR: " + what);
            BenchSession.Close();
            return false;
        }

        var player = new Player();
        // Taught, so the raw pieces can be made at the bench.
        foreach (var training in bench.Taught)
            player.Learn(training);
        player.GiveMaterial(ForgeMaterial.Wood, 400);

        var shelf = new ItemDatabase(Paths.PlayerItems, false);
        var lines = new List<string>();

        // The player steps up to their own bench: the session opens on their bag, and the bench
        // reads their shelf afresh. Whatever design was left on the bench stays there.
        void StartDesign()
        {
            BenchSession.Open(bench.Bench, player);
            bench.ReloadMine();
        }

        // The walk back to the Portal: the player's session ends, and the design stays parked.
        void ReturnToScreen() => BenchSession.Close();

        // The id a shelf would give a third drawing under the bench's own name for this shape.
        string MintId(ItemDatabase db) => db.MakeId(bench.Natural());

        // The clashing id is minted from the bench's own name for this shape, so the library
        // and the player's shelf hold different designs under the same id.
        string natural = bench.Natural();
        if (natural.Trim().Length == 0)
            return Floor("a drawing of this shape calls itself nothing, so there is no name to mint a clashing id from");
        string clash = MintId(library);
        // If the two shelves mint different ids, nothing here collides and every later check would
        // pass for the wrong reason, so the run stops.
        if (MintId(shelf) != clash)
            return Floor($"the two shelves mint different ids for a third \"{natural}\", so nothing here is the collision it is about");
        ItemDefinition authored = bench.Drawing(clash, "Authored First", FlaxBlockSize);
        library.Save(authored);
        shelf.Save(bench.Drawing(clash, "The Player's Own", 4));
        // The authored drawing must have more blocks than the player's, so that a save copying one
        // over the other changes the block count and the fingerprint.
        if (bench.Blocks(authored) <= bench.Blocks(shelf.Find(clash)))
            return Floor($"the authored drawing ({bench.Blocks(authored)} blocks) is no bigger than the player's " +
                $"({bench.Blocks(shelf.Find(clash))}), so overwriting one with the other would not show");
        // The fingerprint and block count are taken now, before any save, so that a rewrite of the
        // library's entry can be caught later.
        string authoredPattern = bench.Print(authored);
        int authoredBlocks = bench.Blocks(authored);

        // The drawing comes off the player's shelf, not the library.
        StartDesign();
        ItemDefinition offShelf = bench.Pick(false, item => item.Id == clash);
        if (offShelf == null)
            return Floor("LOAD DESIGNS at the " + bench.Name + " did not open the player's own pattern off their shelf");
        if (offShelf.Name != "The Player's Own")
            return Floor($"LOAD DESIGNS at the {bench.Name} opened \"{offShelf.Name}\" - the library's entry, not the player's");
        bench.Lay(3);
        bench.SaveDesign();
        if (bench.Tab.HasUnsavedWork)
            return Floor("a pattern kept with SAVE DESIGN still has unsaved work, so LEAVE would ask rather than leave it parked");
        // This is the library's file list before either Gamemaker button is pressed, and both
        // comparisons below measure against it.
        var beforeEitherWay = ShelfFiles(library.Directory);

        // At the Portal: SAVE DESIGN, then SAVE CHANGES, on the parked pattern.
        ReturnToScreen();
        if (BenchSession.Active)
            return Floor("the session outlived the walk to the Portal, so the Gamemaker's half is not the Gamemaker's");
        if (bench.OnBench() == 0)
            return Floor("the player's design did not stay parked on the bench, so there is nothing here to save into the wrong shelf");
        // Laying more blocks at the Portal makes the parked design differ from what is on the
        // shelf, so SAVE DESIGN has something new to write.
        if (bench.Lay(2) == 0)
            return Floor("nothing more would go down on the parked pattern at the Portal");
        string carriedPastBench = bench.BenchPrint();
        bench.SaveDesign();
        // A non-empty result names each file that was written, rewritten or deleted, and any such
        // change in the library counts as a fault.
        string wroteAtBench = ShelfChanges(beforeEitherWay, ShelfFiles(library.Directory));
        if (wroteAtBench.Length > 0)
            lines.Add("the Gamemaker's SAVE DESIGN on a player's parked pattern wrote into the authored library: " + wroteAtBench);
        // The player's own shelf holds what is on the bench now.
        var own = new ItemDatabase(shelf.Directory, false);
        own.Load();
        ItemDefinition onShelf = own.Find(clash);
        if (onShelf == null || bench.Print(onShelf) != carriedPastBench)
            lines.Add($"SAVE DESIGN on the player's parked pattern left their own shelf holding {bench.Blocks(own.Find(clash) ?? offShelf)} blocks, not the {bench.OnBench()} on the bench");

        var beforeForge = ShelfFiles(library.Directory);
        // The library is listed again just before FORGE, so changes made by SAVE DESIGN are not
        // counted twice.
        bool forged = bench.Tab.TrySaveWork();
        string wroteAtForge = ShelfChanges(beforeForge, ShelfFiles(library.Directory));
        if (wroteAtForge.Length > 0)
            lines.Add("the Gamemaker's SAVE CHANGES on a player's parked pattern wrote into the authored library: " + wroteAtForge);
        // The authored entry under the same id is untouched.
        ItemDefinition authoredNow = library.Find(clash);
        // A missing authored entry is not reported here; only an entry that is present and was
        // changed is reported.
        if (authoredNow != null)
        {
            if (bench.Print(authoredNow) != authoredPattern || authoredNow.Name != "Authored First")
                lines.Add($"the authored \"{authoredNow.Name}\" ({clash}) is now drawn with {bench.Blocks(authoredNow)} blocks, not its own {authoredBlocks}");
        }
        // A save that returns false is still a fault even if it wrote nothing anywhere.
        if (!forged)
            lines.Add("the Gamemaker's SAVE CHANGES on a player's parked pattern saved nothing at all");

        // A brand-new design, kept with SAVE DESIGN, then forged at the Portal: nothing
        // written into the library.
        StartDesign();
        bench.StartNew();
        int newBlocks = bench.Lay(8);
        if (newBlocks == 0)
            return Floor("no blocks would go down on a new design at the " + bench.Name);
        bench.SaveDesign();
        if (bench.Tab.HasUnsavedWork)
            return Floor("a new design kept with SAVE DESIGN still has unsaved work, so LEAVE would ask rather than leave it parked");
        var beforeNew = ShelfFiles(library.Directory);
        ReturnToScreen();
        if (bench.OnBench() == 0)
            return Floor("the new design did not stay parked on the bench");
        bench.Tab.TrySaveWork();
        string wroteForNew = ShelfChanges(beforeNew, ShelfFiles(library.Directory));
        if (wroteForNew.Length > 0)
            lines.Add("the Gamemaker's FORGE on a design a player drew at their own bench filed it into the authored library: " + wroteForNew);

        // An authored entry opened with EDIT DESIGN, added to and saved: the edit lands in the
        // library's file and nothing lands on the player's shelf.
        library.Save(bench.Drawing("authored_second", "Authored Second", 10));
        ItemDefinition second = library.Find("authored_second");
        if (second == null)
            return Floor("the library lost Authored Second");
        bench.EditDesign(second);
        if (bench.Lay(3) == 0)
            return Floor("nothing would go down on Authored Second, opened with EDIT DESIGN");
        int editedBlocks = bench.OnBench();
        string editedPattern = bench.BenchPrint();
        // Before the Gamemaker's own save, the player's shelf is listed so that any spill onto it
        // can be caught.
        var beforeLibrary = ShelfFiles(shelf.Directory);
        // Both shelves are reloaded before saving, so the save works from fresh state and not from
        // state left over from the earlier steps.
        library.Load();
        bench.ReloadMine();
        if (!bench.Tab.TrySaveWork())
            lines.Add("the Gamemaker's SAVE CHANGES on their own entry, left on the bench while they walked the Portal, saved nothing");
        var settled = new ItemDatabase(library.Directory, false);
        settled.Load();
        ItemDefinition appliedTo = settled.Find("authored_second");
        if (appliedTo == null || bench.Print(appliedTo) != editedPattern)
            lines.Add($"Authored Second, edited at the Gamemaker's forge and saved, is {bench.Blocks(settled.Find("authored_second") ?? second)} " +
                $"blocks in its file, not the {editedBlocks} that were on the bench");
        string intoOwn = ShelfChanges(beforeLibrary, ShelfFiles(shelf.Directory));
        if (intoOwn.Length > 0)
            lines.Add("the Gamemaker's SAVE CHANGES on their own entry wrote onto the player's shelf: " + intoOwn);

        // An authored entry opened and added to, then parked at the player's own bench: saving
        // there must not write it onto the player's shelf.
        library.Save(bench.Drawing("authored_third", "Authored Third", 10));
        ItemDefinition third = library.Find("authored_third");
        if (third == null)
            return Floor("the library lost Authored Third");
        bench.EditDesign(third);
        if (bench.Lay(3) == 0)
            return Floor("nothing would go down on Authored Third, opened with EDIT DESIGN");
        var beforeReturn = ShelfFiles(shelf.Directory);
        // Stepping up to the player's bench leaves the authored entry parked there, which is the
        // case where a save could land on the wrong shelf.
        StartDesign();
        if (bench.OnBench() == 0)
            return Floor("the Gamemaker's design did not stay parked when the player stepped up to their own bench");
        bench.Tab.TrySaveWork();
        string overReturn = ShelfChanges(beforeReturn, ShelfFiles(shelf.Directory));
        if (overReturn.Length > 0)
            lines.Add("SAVE CHANGES at a player's bench, on an authored entry parked there from the Portal, wrote the Gamemaker's work onto the player's shelf: " + overReturn);

        BenchSession.Close();
        foreach (string line in lines)
            Console.WriteLine("    " + line);
        if (lines.Count == 0)
            Console.WriteLine("    at the " + bench.Name + ": a pattern and a new design carried off a player's bench left " +
                "content/items untouched under both the Gamemaker's buttons; their own entry, left on the bench " +
                "while they walked the Portal, still saved into the library; and an authored entry parked from the " +
                "Portal never landed on the player's shelf");
        return lines.Count == 0;
    }

    #region Physics self-test

    /// <summary>A player with an empty bag that spills into a list instead of into the world.</summary>
    private static (Player player, List<ItemDefinition> floor) WithGround()
    {
        // The player is placed at height 64, above the ground, and anything spilled is collected
        // in a list instead of dropping into the world.
        var player = new Player { Position = new Vector3(0f, 64f, 0f) };
        var floor = new List<ItemDefinition>();
        player.Ground = spilled => floor.Add(spilled);
        return (player, floor);
    }

    /// <summary>Fill bag squares with distinct one-square weapons.</summary>
    private static void Ballast(Player player, int squares)
    {
        for (int k = 0; k < squares; k++)
        {
            var bulk = ItemDefinition.NewWeapon(Archetype.Sword);
            // Distinct ids keep each weapon as its own item, so each one fills a separate square.
            bulk.Id = $"ballast_{k}";
            player.Inventory.TryAdd(bulk);
        }
    }

    /// <summary>Materials in the bag plus materials spilled, so flush-or-spill loses nothing.</summary>
    private static int Everywhere(Player player, List<ItemDefinition> floor, ForgeMaterial material) =>
        player.MaterialCount(material) + floor.Where(i => i.Material == material.ToString()).Sum(i => i.Count);

    /// <summary>Terrain read from a predicate: stone where it is solid, air elsewhere.</summary>
    private static MoveTerrain.ReadBlock Terrain(Func<int, int, int, bool> solid) =>
        (x, y, z) => solid(x, y, z) ? BlockType.Stone : BlockType.Air;

    #endregion
}
