/*
 * Checks that a loot line's held rarity survives saving and reloading dungeon, place and creature
 * files. Also checks that the place bench's RARITY row draws and edits it, and that each place
 * icon paints its own map glyph. Each file-based check works in a folder from RarityScratch and
 * hands it to RarityForget in a finally block, so a thrown exception still reaches the cleanup.
 * The rarity checks print their findings indented and return whether all their conditions held.
 * The glyph check stops at its first failure and returns through Fail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using Belnozo.World;
using Belnozo.Entities;
using Belnozo.Rendering;
using Belnozo.Items;
using Silk.NET.Input;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    /// <summary>
    /// Saves a chest holding one uncommon line through both the dungeon and place databases, and
    /// checks that the file spells the rarity once, in lowercase, and reads back unchanged. Then
    /// checks that a hand-typed file's rarity names read whatever their case, and that a plain JSON
    /// copy keeps the hold.
    /// </summary>
    private static bool HeldRarityRoundTrips()
    {
        string scratch = RarityScratch("json");
        try
        {
            // Expect folds each condition into ok, so one wrong line fails the whole check while
            // the remaining lines are still reported.
            var tally = new PhysicsSelfTestState.ArcState { lines = new List<string>(), ok = true };

            string dungeonDir = Path.Combine(scratch, "dungeons");
            var dungeons = new DungeonDatabase(dungeonDir);
            dungeons.Load();
            var probe = new DungeonBlueprint
            {
                Id = "held_probe",
                Name = "Held Probe",
                Chests = [new DungeonChest { Room = 0, Marker = 0, Loot = LootWithOneHeldLine() }],
            };
            dungeons.Save(probe);
            string dungeonJson = File.ReadAllText(Path.Combine(dungeonDir, "held_probe.json"));
            // A second database loading the same folder makes the readback come from the file
            // rather than from the instance that saved it.
            var dungeonsAgain = new DungeonDatabase(dungeonDir);
            dungeonsAgain.Load();
            // Exactly one "rarity" key is wanted, since of the three lines only rolled:sword is
            // held. The plain rolled line and coin_purse must write no rarity key at all; a null
            // one would raise the count to three.
            Expect($"a dungeon chest writes {TimesIn(dungeonJson, "\"rarity\"")} rarity for its one held line",
                TimesIn(dungeonJson, "\"rarity\"") == 1 && dungeonJson.Contains("\"rarity\": \"uncommon\""), ref tally);
            Expect("and reads back as it was",
                IsLootWithOneHeldLine(dungeonsAgain.Find("held_probe")?.Chests.FirstOrDefault()?.Loot), ref tally);

            string poiDir = Path.Combine(scratch, "pois");
            var pois = new PoiDatabase(poiDir);
            var camp = new PoiBlueprint
            {
                Id = "held_camp",
                Name = "Held Camp",
                Chests = [new PoiChest { Loot = LootWithOneHeldLine() }],
            };
            pois.Save(camp);
            string campJson = File.ReadAllText(Path.Combine(poiDir, "held_camp.json"));
            // The message embeds the count actually found, so a wrong file shows how many keys it
            // wrote.
            Expect($"a POI chest writes {TimesIn(campJson, "\"rarity\"")} rarity for its one held line",
                TimesIn(campJson, "\"rarity\"") == 1 && campJson.Contains("\"rarity\": \"uncommon\""), ref tally);

            // This file mixes an all-caps name, a title-case name and a line with no rarity key.
            // It is written before the fresh database loads, so the load picks it up alongside
            // held_camp.
            File.WriteAllText(Path.Combine(poiDir, "typed_camp.json"),
                "{ \"id\": \"typed_camp\", \"chests\": [ { \"loot\": [ { \"itemId\": \"rolled:bow\", \"chance\": 20, \"rarity\": \"EPIC\" }, { \"itemId\": \"rolled\", \"chance\": 20, \"rarity\": \"Legendary\" }, { \"itemId\": \"rolled\", \"chance\": 20 } ] } ] }");
            var camps = new PoiDatabase(poiDir);
            camps.Load();
            Expect("and reads back as it was",
                IsLootWithOneHeldLine(camps.Find("held_camp")?.Chests.FirstOrDefault()?.Loot), ref tally);

            List<LootEntry>? typed = camps.Find("typed_camp")?.Chests.FirstOrDefault()?.Loot;
            // Read as wanted, the message ends "Epic, Legendary, ANY": enum names for held lines,
            // ANY for the unheld one.
            Expect("a hand-typed EPIC and Legendary read as "
                    + string.Join(", ", typed?.Select(e => e.Rarity?.ToString() ?? "ANY") ?? Array.Empty<string>()),
                typed != null && typed.Count == 3
                    && typed[0].Rarity == Rarity.Epic
                    && typed[1].Rarity == Rarity.Legendary
                    && !typed[2].Rarity.HasValue, ref tally);

            // Round-trips the reloaded camp through JsonSerializer with default options, the copy
            // the message calls a bench's working copy, and the hold must survive it.
            PoiBlueprint copy = JsonSerializer.Deserialize<PoiBlueprint>(JsonSerializer.Serialize(camps.Find("held_camp")))!;
            Expect("a bench's working copy keeps it", IsLootWithOneHeldLine(copy.Chests[0].Loot), ref tally);

            foreach (string line in tally.lines)
                Console.WriteLine("    " + line);
            return tally.ok;
        }
        finally
        {
            // Runs even when a check throws, so the scratch folder always reaches RarityForget.
            RarityForget(scratch);
        }
    }

    /// <summary>
    /// Drives the place bench's RARITY row: one row for the rolled line and none for the named one,
    /// 28 units below its line. The row steps with a click, undoes with Z and wraps back from ANY
    /// to Legendary. It says NONE when nothing fits, then keeps or drops the hold as the picker
    /// switches the line.
    /// </summary>
    private static bool RarityRowOnBench()
    {
        string scratch = RarityScratch("poi");
        try
        {
            var scene = new RarityBench();
            // The library has a common and a rare axe and an uncommon sword but no common sword;
            // the later NONE check depends on that gap.
            ItemDatabase items = RarityLibrary(Path.Combine(scratch, "items"), new (string, ForgeWeaponKind, Rarity, string)[]
            {
                ("axe_common", ForgeWeaponKind.Axe, Rarity.Common, "Wood"),
                ("axe_rare", ForgeWeaponKind.Axe, Rarity.Rare, "Wood"),
                ("sword_uncommon", ForgeWeaponKind.Sword, Rarity.Uncommon, "Wood"),
            });
            scene.ui = new UiRenderer();
            scene.widgets = new Widgets(scene.ui);
            scene.bench = new PoiForgeScreen(scene.widgets,
                new PoiDatabase(Path.Combine(scratch, "pois")),
                new DungeonDatabase(Path.Combine(scratch, "dungeons")),
                new MobDatabase(Path.Combine(scratch, "mobs")),
                items,
                new AssetDatabase(Path.Combine(scratch, "assets")));
            // The rolled axe should get a RARITY row and axe_common, naming one item, should not,
            // so exactly one row is expected.
            scene.bench.EditForChecks(new PoiBlueprint
            {
                Id = "camp",
                Name = "Camp",
                Size = PoiSize.Full,
                Chests =
                [
                    new PoiChest
                    {
                        Loot =
                        [
                            new LootEntry { ItemId = "rolled:axe", Chance = 50f },
                            new LootEntry { ItemId = "axe_common", Chance = 50f },
                        ],
                    },
                ],
            });
            GmTools.Layout(TalkWidth, TalkHeight);
            scene.lines = new List<string>();
            scene.ok = true;

            List<Written> written = scene.Draw();
            scene.rarity = written.Where(w => w.Text == "RARITY").ToList();
            Written rolledLine = written.FirstOrDefault(w => w.Text == "A ROLLED AXE");
            scene.Check($"{scene.rarity.Count} RARITY row(s) for one rolled line and one named one", scene.rarity.Count == 1);
            // Later steps index rarity[0] and measure from the rolled line, so they cannot run
            // without both; the lines so far are printed before returning false.
            if (scene.rarity.Count != 1 || rolledLine.Text == null)
            {
                foreach (string line in scene.lines)
                    Console.WriteLine("    " + line);
                return false;
            }

            // For example, a rolled line at Y 300 and a row at Y 328 give 28, inside the half-unit
            // tolerance.
            scene.Check($"the row stands {scene.rarity[0].Y - rolledLine.Y:0} below the rolled line",
                MathF.Abs(scene.rarity[0].Y - rolledLine.Y - 28f) < 0.5f);

            Written any = written.FirstOrDefault(scene.IsAnyOnRow);
            scene.Check("it reads ANY", any.Text != null);
            if (any.Text != null)
                scene.widgets.Click(CentreOf(any), false);
            written = scene.Draw();
            // One step forward from ANY is Common, and the word must also be drawn in the Common
            // colour, not just spelled.
            scene.Check("a press on ANY holds the line to " + LootTable.RarityName(scene.Line().Rarity),
                scene.Line().Rarity == Rarity.Common
                    && written.Any(w => w.Text == "COMMON" && w.Colour == Rarities.Colour(Rarity.Common)));

            // The line must go back to no hold and show ANY again after this key press.
            scene.bench.OnKeyDown(Key.Z, true);
            written = scene.Draw();
            scene.Check("undone, it is " + LootTable.RarityName(scene.Line().Rarity),
                !scene.Line().Rarity.HasValue && written.Any(w => w.Text == "ANY"));

            // Stepping back from ANY must wrap round to Legendary, the far end of the range.
            Written back = written.FirstOrDefault(scene.IsBackArrow);
            if (back.Text != null)
                scene.widgets.Click(CentreOf(back), false);
            written = scene.Draw();
            scene.Check("back from ANY is " + LootTable.RarityName(scene.Line().Rarity),
                scene.Line().Rarity == Rarity.Legendary);

            // Set directly, bypassing the widgets: with no common sword in the library, the row
            // must say NONE.
            scene.Line().ItemId = "rolled:sword";
            scene.Line().Rarity = Rarity.Common;
            written = scene.Draw();
            scene.Check("a sword held to common says NONE", written.Any(scene.SaysNone));

            LootEntry entry = scene.Line();
            // Rare is set on the entry before the picker opens, so the check below shows whether
            // switching to a rolled kind keeps it.
            entry.Rarity = Rarity.Rare;
            scene.bench.ChooseLoot(entry);
            // The typed text goes to the open picker; one frame lays it out so RowForChecks can
            // find where the AXE wildcard row sits.
            foreach (char ch in "axe")
                scene.bench.OnCharacter(ch);
            scene.Frame();
            Vector2? row = scene.bench.LootPickerForChecks.Item1.RowForChecks(LootTable.WildcardFor("AXE"));
            if (row.HasValue)
                scene.widgets.Click(row.Value, false);
            string? kind = LootTable.KindOf(entry);
            // Holds checks that the new kind covers axe_rare, the item a rare axe hold can pay
            // from this library.
            scene.Check("switched to a rolled axe, the line pays " + entry.ItemId + " held to " + LootTable.RarityName(entry.Rarity),
                kind != null && LootCategories.Holds(kind, items.Find("axe_rare")) && entry.Rarity == Rarity.Rare);

            scene.bench.ChooseLoot(entry);
            // Picking a named item must clear the hold; with the second line being axe_common, no
            // rolled line remains, so no RARITY row may be drawn.
            foreach (char ch in "axe_rare")
                scene.bench.OnCharacter(ch);
            scene.Frame();
            row = scene.bench.LootPickerForChecks.Item1.RowForChecks("axe_rare");
            if (row.HasValue)
                scene.widgets.Click(row.Value, false);
            written = scene.Draw();
            scene.Check($"switched to the rare axe by name, it pays {entry.ItemId} held to {LootTable.RarityName(entry.Rarity)}, "
                    + $"with {written.Count(w => w.Text == "RARITY")} RARITY row(s) left",
                entry.ItemId == "axe_rare" && !entry.Rarity.HasValue && !written.Any(w => w.Text == "RARITY"));

            foreach (string line in scene.lines)
                Console.WriteLine("    " + line);
            return scene.ok;
        }
        finally
        {
            RarityForget(scratch);
        }
    }

    /// <summary>
    /// Saves a wolf with an extra rolled line held to rare and checks that the file writes
    /// "Rarity": "Rare", capitalised unlike the chest files. It checks that one rolled line reads
    /// back rare. Then it saves the line unheld and requires a fresh load to carry no rolled line
    /// at all.
    /// </summary>
    private static bool CreatureHeldRarity()
    {
        string scratch = RarityScratch("creature");
        try
        {
            var mobs = new MobDatabase(scratch);
            mobs.Load();
            // First throws unless Load yields a creature whose Source begins with Wolf/, compared
            // without regard to case.
            MobBlueprint wolf = mobs.All.First(m => m.Source.StartsWith("Wolf/", StringComparison.OrdinalIgnoreCase));
            string id = wolf.Id;
            wolf.Loot = [.. MobDrops.For(MobSpecies.Wolf), new LootEntry { ItemId = "rolled", Chance = 4f, Rarity = Rarity.Rare }];
            mobs.Save(wolf);
            // The creature file is named by the creature's id.
            string json = File.ReadAllText(Path.Combine(scratch, id + ".json"));

            var reread = new MobDatabase(scratch);
            reread.Load();
            List<LootEntry> rolled = reread.Find(id).Loot.Where(e => e.ItemId == "rolled").ToList();
            MobBlueprint again = reread.Find(id);
            again.Loot = [.. MobDrops.For(MobSpecies.Wolf), new LootEntry { ItemId = "rolled", Chance = 4f }];
            reread.Save(again);

            var third = new MobDatabase(scratch);
            third.Load();
            // The check counts a rolled line saved without a hold as correct only if it is gone
            // after reloading.
            bool dropped = !third.Find(id).Loot.Any(e => e.ItemId == "rolled");

            // Failure words are capitalised in the summary, so a lost hold reads STRIPPED and a
            // surviving unheld line reads KEPT.
            Console.WriteLine($"    held to rare: {(rolled.Count != 1 || rolled[0].Rarity != Rarity.Rare ? "STRIPPED" : "kept")}, "
                + $"written {(json.Contains("\"Rarity\": \"Rare\"") ? "as \"Rarity\": \"Rare\"" : "WITHOUT ITS RARITY")}; "
                + $"held to nothing: {(dropped ? "taken off" : "KEPT")}");
            return rolled.Count == 1 && rolled[0].Rarity == Rarity.Rare && json.Contains("\"Rarity\": \"Rare\"") && dropped;
        }
        finally
        {
            RarityForget(scratch);
        }
    }

    /// <summary>
    /// Paints each place icon's glyph and fails on the first one that paints nothing, paints a
    /// block that is not an opaque non-cover cube, rises above height 14, or matches an earlier
    /// icon cell for cell.
    /// </summary>
    private static bool PoiGlyphsDistinct()
    {
        var seen = new Dictionary<string, PoiIcon>();
        foreach (PoiIcon icon in Enum.GetValues<PoiIcon>())
        {
            // A fresh canvas per icon keeps an earlier glyph's blocks out of this one's key.
            var canvas = new MicroCanvas(1, 1, 1);
            // The glyph is centred on the canvas's middle column in x and z, with its base at
            // height 2.
            int centre = canvas.SizeX / 2;
            MapScreen.PoiGlyph(canvas, canvas.SizeX, centre, centre, 2, icon);
            var cells = new List<string>();
            for (int y = 0; y < canvas.SizeY; y++)
            {
                for (int z = 0; z < canvas.SizeZ; z++)
                {
                    for (int x = 0; x < canvas.SizeX; x++)
                    {
                        BlockType block = canvas.Get(x, y, z);
                        if (block == BlockType.Air)
                            continue;
                        if (!Blocks.IsOpaque(block) || Blocks.IsGroundCover(block))
                            return Fail($"    the {icon} glyph paints {block}, which is not an opaque cube");
                        // Height 15 and above reach the marker drawn over the glyph. The message
                        // counts layers from the base, so y 15 reports 13.
                        if (y > 14)
                            return Fail($"    the {icon} glyph reaches {y - 2} layers, into the marker over it");
                        // Cells are stored relative to the glyph's centre and base, in the y, z, x
                        // order of the loops, so two icons with the same shape and blocks build
                        // the same key.
                        cells.Add($"{x - centre},{y - 2},{z - centre}:{block}");
                    }
                }
            }
            if (cells.Count == 0)
                return Fail($"    the {icon} glyph paints nothing");
            string key = string.Join(";", cells);
            // Keyed by the joined cells, the dictionary finds the earlier icon painted
            // identically.
            if (seen.TryGetValue(key, out PoiIcon other))
                return Fail($"    {icon} and {other} stand as the same glyph");
            seen[key] = icon;
        }
        return true;
    }

    /// <summary>Fails the line unless its condition held; the line first, as the rarity checks read.</summary>
    private static void Expect(string line, bool right, ref PhysicsSelfTestState.ArcState t) => Expect(right, line, ref t);

    /// <summary>The middle of a run of text, where a click on it lands.</summary>
    private static Vector2 CentreOf(Written w) => new(w.X + (w.Right - w.X) * 0.5f, w.Y + (w.Bottom - w.Y) * 0.5f);

    /// <summary>A chest's loot of three lines, only the first held to a rarity.</summary>
    private static List<LootEntry> LootWithOneHeldLine() =>
    [
        new LootEntry { ItemId = "rolled:sword", Chance = 40f, Rarity = Rarity.Uncommon },
        new LootEntry { ItemId = "rolled", Chance = 20f },
        new LootEntry { ItemId = "coin_purse", Chance = 60f },
    ];

    /// <summary>True when the loot reads back as <see cref="LootWithOneHeldLine"/> wrote it.</summary>
    private static bool IsLootWithOneHeldLine(List<LootEntry>? loot)
    {
        // A fresh fixture is built on each call, so the comparison never shares a list with the
        // loot that was saved.
        var want = LootWithOneHeldLine();
        // Count is compared first because Zip stops at the shorter list and would pass a shortened
        // or lengthened reread. Chance is compared exactly; 40, 20 and 60 are whole numbers.
        return loot != null && loot.Count == want.Count
            && loot.Zip(want).All(p => p.First.ItemId == p.Second.ItemId && p.First.Chance == p.Second.Chance
                && p.First.Rarity == p.Second.Rarity);
    }

    /// <summary>
    /// The place bench's RARITY row under test: the bench drawn at the talk size, the lines the
    /// check has said, whether every one held, and the row's label as last found.
    /// </summary>
    private sealed class RarityBench
    {
        /// <summary>
        /// Left null until RarityRowOnBench builds the scene before its first frame.
        /// </summary>
        public UiRenderer ui = null!;
        public Widgets widgets = null!;
        public PoiForgeScreen bench = null!;
        public List<string> lines = null!;
        /// <summary>
        /// Starts false; the caller sets it true before checking, and Check only ANDs into it.
        /// </summary>
        public bool ok;
        /// <summary>
        /// The RARITY labels from the first draw; OnRow needs exactly one.
        /// </summary>
        public List<Written> rarity = null!;

        /// <summary>Records one check line, marked when it is wrong.</summary>
        public void Check(string line, bool right)
        {
            // AND-ing keeps a single failure for the rest of the run.
            ok &= right;
            lines.Add(line + (right ? "" : " - WRONG"));
        }

        /// <summary>One frame of the bench with the pointer off the screen.</summary>
        public void Frame()
        {
            ui.Begin(TalkWidth, TalkHeight);
            // The pointer sits off the screen, so hover never changes what is drawn, and clicks
            // come only through widgets.Click.
            widgets.BeginFrame(new Vector2(-1f, -1f));
            bench.Draw(TalkWidth, TalkHeight);
        }

        /// <summary>One frame, and everything it wrote.</summary>
        public List<Written> Draw()
        {
            Frame();
            // ReadBack collects the text runs the UI wrote during that frame.
            return ReadBack(ui);
        }

        /// <summary>The line the row holds: the first line of the open place's first chest.</summary>
        public LootEntry Line() => bench.OpenForChecks!.Chests[0].Loot[0];

        // Whether a word stands on the RARITY row, level with its label.
        private bool OnRow(Written w) => rarity.Count == 1 && MathF.Abs(w.Y - rarity[0].Y) < 0.5f;

        /// <summary>
        /// ANY on the row means the line has no hold.
        /// </summary>
        public bool IsAnyOnRow(Written w) => w.Text == "ANY" && OnRow(w);

        /// <summary>The row's arrow that steps the rarity back.</summary>
        public bool IsBackArrow(Written w) => w.Text == "<" && OnRow(w);

        /// <summary>
        /// NONE on the row is what the check expects when no library item matches the held kind and
        /// rarity.
        /// </summary>
        public bool SaysNone(Written w) => w.Text == "NONE" && OnRow(w);
    }
}
